/*
 * View for the loading screen that holds a serialized spinner view and defers startup to the base
 * View.
 */
using UnityEngine;
using valrovia.ViewSystem;

namespace TellaRel.Login
{   
    public class LoadingScreenView : View
    {
        [SerializeField] private View spinner = null;
        
        public override void Start()
        {
            base.Start();
        }
    }
}
