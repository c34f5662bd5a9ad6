// Stand-in for the Google sign-in SDK bridge of the fullscreen browser: a plain component, as no
// sign-in service can be had here. It relays nothing.
using UnityEngine;

namespace VALROVIA.Backend.OAuth
{
    public class GoogleSignInBridge : MonoBehaviour
    {
    }
}
