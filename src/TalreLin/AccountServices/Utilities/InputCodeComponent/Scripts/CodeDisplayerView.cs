/*
 * Shows a code for the user to type: Initialize writes the given string into the view's text
 * field, and that is the only place the shown code is set.
 */
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TalreLin.AccountServices.Utilities.InputCodeComponent.Scripts
{
    /// <summary>
    /// Shows a code to type.
    /// </summary>
    public class CodeDisplayerView : View
    {
        [SerializeField] private Text codeText;

        public void Initialize(string code)
        {
            codeText.text = code;
        }
    }
}
