using System;
using UnityEngine;
using Zenject;
using Cysharp.Threading.Tasks;
using System.Threading;

namespace TalreLin.AccountServices.TeacherAccess
{
   public class TeacherModeViewController : IInitializable, System.IDisposable, ITickable
   {
      [Inject] private TeacherMode teacherMode;
      [Inject] private Views.TeacherCodeView teacherCodeView;

      private TeacherAccessContext context;
      private CancellationTokenSource cancellationTokenSource;

      public void Initialize() { }

      public void Dispose()
      {
         this.cancellationTokenSource?.Cancel();
         this.cancellationTokenSource?.Dispose();
      }

      public void Tick()
      {
         // Space cancels only the linked source, not the wait itself, which listens to the
         // caller's token.
         if (Input.GetKeyDown(KeyCode.Space) && this.cancellationTokenSource != null)
         {
            this.cancellationTokenSource.Cancel();
         }
      }

      public void StartContext(TeacherAccessContext context)
      {
         this.context = context;
      }

      public void StopContext(TeacherAccessContext context)
      {
         if (this.context == context)
         {
            this.context = null;
         }
      }


      /// <summary>
      /// Completes at once when teacher mode is already active; otherwise it shows the cleared
      /// keypad and completes only on a matching code.
      /// </summary>
      public async UniTask RequestAccess(CancellationToken cancellationToken = default(CancellationToken))
      {
         if (this.teacherMode.Active)
         {
            return;
         }

         // A newer request cancels the source of any earlier one before replacing it.
         this.cancellationTokenSource?.Cancel();
         this.cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         this.teacherCodeView.Clear();
         await this.teacherCodeView.SetVisibleAsync(true).ToUniTask(this.teacherCodeView);
         // Waits until the keypad is hidden, the typed code matches, or Space is released in the
         // editor; only a matching code counts as success.
         await UniTask.WaitUntil(
            () => !this.teacherCodeView.Visible || teacherMode.CheckCode(this.teacherCodeView.Code) ||
                  (Application.isEditor && Input.GetKeyUp(KeyCode.Space)), cancellationToken: cancellationToken);
         try
         {
            if (teacherMode.CheckCode(this.teacherCodeView.Code))
            {
               await this.teacherCodeView.SetVisibleAsync(false).ToUniTask(this.teacherCodeView);
               return;
            }

            // Any exit without a matching code is reported as cancellation, which callers read
            // through SuppressCancellationThrow.
            throw new OperationCanceledException();
         }
         finally
         {
            // Runs on success and failure alike, so Tick and Dispose never touch a disposed
            // source.
            this.cancellationTokenSource?.Dispose();
            this.cancellationTokenSource = null;
         }
      }
   }
}
