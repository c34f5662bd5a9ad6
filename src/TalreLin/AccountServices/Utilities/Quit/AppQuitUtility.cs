/*
 * Closes the running app through Unity's Application.Quit, behind one static call.
 */
using UnityEngine;

namespace TalreLin.AccountServices.Utilities.Quit
{
    public static class AppQuitUtility
    {
        public static void Quit()
        {
            Application.Quit();
        }
    }
}
