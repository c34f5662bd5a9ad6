/*
 * Shows the teacher code keypad with an explanation line and exposes the typed digits as Code. The
 * explanation text is rebuilt from Explanation plus the teacher mode's humanized code index
 * whenever Explanation is set and whenever the teacher code changes.
 */
using UnityEngine;
using valrovia;
using View = valrovia.ViewSystem.View;
using Button = UnityEngine.UI.Button;
using UnityEngine.UI;
using Zenject;

namespace TalreLin.AccountServices.TeacherAccess.Views
{
   public class TeacherCodeView : View
   {
      [Inject] private TeacherMode teacherMode;

      [SerializeField] private CodeInputView inputView;
      [SerializeField] private Text explanationText;

      private string explanation;

      public string Explanation
      {
         get => this.explanation;
         set
         {
            this.explanation = value;
            this.Refresh();
         }
      }

      public int Code => this.inputView.CodeInput;

      public void Clear()
      {
         this.inputView.Clear();
      }

      private void Refresh()
      {
         this.explanationText.text = this.explanation + teacherMode.GetHumanizedCodeIndex();
      }

      private void Start()
      {
         base.Start();
         this.teacherMode.onTeacherCodeChanged += Refresh;
      }

      private void OnDestroy()
      {
         // Pairs with the subscription in Start, so a destroyed view is no longer refreshed.
         this.teacherMode.onTeacherCodeChanged -= Refresh;
      }
   }
}
