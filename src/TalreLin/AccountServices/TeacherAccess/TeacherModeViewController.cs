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
         // Space cancels the linked source, which ends the current request's wait.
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

         // A newer request cancels the source of any earlier one before replacing it; the earlier
         // request then disposes its own source.
         this.cancellationTokenSource?.Cancel();
         var source = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
         this.cancellationTokenSource = source;
         try
         {
            this.teacherCodeView.Clear();
            await this.teacherCodeView.SetVisibleAsync(true).ToUniTask(this.teacherCodeView);
            // Waits until the keypad is hidden, the typed code matches, or Space is released in the
            // editor; only a matching code counts as success.
            await UniTask.WaitUntil(
               () => !this.teacherCodeView.Visible || teacherMode.CheckCode(this.teacherCodeView.Code) ||
                     (Application.isEditor && Input.GetKeyUp(KeyCode.Space)), cancellationToken: source.Token);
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
            // Runs on success, failure and cancellation alike; a newer request's source is left
            // to that request, so Tick and Dispose never touch a disposed source.
            source.Dispose();
            if (this.cancellationTokenSource == source)
            {
               this.cancellationTokenSource = null;
            }
         }
      }
   }
}
