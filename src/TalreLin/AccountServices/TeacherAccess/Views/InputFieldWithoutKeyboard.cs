/*
 * An InputField that sets keyboardType to -1, cast to TouchScreenKeyboardType, before the base
 * Start runs.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TalreLin.AccountServices.TeacherAccess.Views
{
   public class InputFieldWithoutKeyboard : InputField
   {
      protected override void Start()
      {
         DisableMobileKeyboardInput();
         base.Start();
      }

      private void DisableMobileKeyboardInput()
      {
         this.keyboardType = (TouchScreenKeyboardType)(-1);
      }
   }
}
