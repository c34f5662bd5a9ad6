/*
 * A numeric keypad that writes digits into an input field, up to characterLimit characters. Each
 * key press appends a digit, raises OnCodeChanged with the parsed value, and raises
 * OnCodeValidated when a target Code is set and matches. The delete button and hiding the view
 * both empty the field.
 */
using UnityEngine;
using View = valrovia.ViewSystem.View;
using InputField = UnityEngine.UI.InputField;
using Button = UnityEngine.UI.Button;
using Transform = UnityEngine.Transform;
using System.Collections.Generic;
using System.Collections;
using System;

namespace TalreLin.AccountServices.TeacherAccess.Views
{
   public class CodeInputView : View
   {
      public Action<int> OnCodeChanged;
      public Action OnCodeValidated;

      [SerializeField] private int characterLimit = 5;
      [SerializeField] private InputField input;
      [SerializeField] private Transform keyContainer;
      [SerializeField] private Button delete;

      /// <summary>
      /// -1 means no target code, so OnCodeValidated is not raised.
      /// </summary>
      [SerializeField] private int code = -1;

      public int CodeInput
      {
         get
         {
            // Parses the digits as a whole number, so leading zeros vanish: 042 gives 42, and an
            // empty field gives 0.
            return this.input.text.Length > 0 ? int.Parse(this.input.text) : 0;
         }
      }

      public int Code
      {
         get => this.code;
         set
         {
            this.code = value;
         }
      }

      public void Clear()
      {
         this.input.text = null;
      }

      public override void Start()
      {
         base.Start();
         this.InitializeKeys();
         this.InitializeButtons();
      }

      private void InitializeKeys()
      {
         var buttons = this.keyContainer.GetComponentsInChildren<CodeInputKeyView>();
         int value = 1;
         foreach (var button in buttons)
         {
            // Keys are numbered in hierarchy order 1 to 9, then 0 for the tenth; an eleventh key
            // would get 11.
            button.Value = value == 10 ? 0 : value;
            button.onTouched += this.OnKeyTouched;
            value++;
         }
      }

      private void InitializeButtons()
      {
         this.delete.onClick.AddListener(this.OnDelete);
      }

      private void OnDelete()
      {
         this.input.text = null;
      }

      private void OnKeyTouched(CodeInputKeyView key)
      {
         if (this.input.text.Length < this.characterLimit)
         {
            this.input.text += key.Value.ToString();
            this.OnCodeChanged?.Invoke(this.CodeInput);

            // Compares numbers, not text: with Code 42, typing 4 then 2 validates, and so does 0,
            // 4, 2.
            if(this.code != -1 && this.code == this.CodeInput)
            {
               OnCodeValidated?.Invoke();
            }
         }
      }

      public override IEnumerator SetVisibleAnimation(bool visible)
      {
         if (!visible)
         {
            this.OnDelete();
         }
         yield return base.SetVisibleAnimation(visible);
      }
   }
}
