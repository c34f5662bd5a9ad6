/*
 * A numeric key button that reports itself through onTouched when clicked; setting Value also
 * updates the first child Text's label and the GameObject name.
 */
using UnityEngine;
using View = valrovia.ViewSystem.View;
using Button = UnityEngine.UI.Button;
using Text = UnityEngine.UI.Text;
using System;

namespace TalreLin.AccountServices.TeacherAccess.Views
{
   public class CodeInputKeyView : View
   {
      public Action<CodeInputKeyView> onTouched;

      [SerializeField] private Button button;
      [SerializeField] private int value;

      public int Value
      {
         get => this.value;
         set
         {
            this.value = value;
            // GetComponentInChildren also searches this object itself, so the label is the first
            // Text found from here down.
            this.GetComponentInChildren<Text>().text = this.value.ToString();
            name = this.value.ToString();
         }
      }
      
      public override void Start()
      {
         base.Start();
         this.button.onClick.AddListener(this.OnClick);
      }
      
      private void OnClick()
      {
         if (this.onTouched != null)
         {
            this.onTouched(this);
         }
      }      
   }
}
