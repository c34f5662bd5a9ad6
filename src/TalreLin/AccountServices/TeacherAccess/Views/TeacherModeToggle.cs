/*
 * A button that switches teacher mode: turning it off happens at once, while turning it on first
 * requires the teacher code through the view controller. Each switch logs an analytics event with
 * the new state and swaps the button image between the active and inactive sprites.
 */
using UnityEngine;
using Zenject;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

namespace TalreLin.AccountServices.TeacherAccess.Views
{
   using Analytics;
   using System.Collections.Generic;

   public class TeacherModeToggle : MonoBehaviour
   {
      [Inject] private TeacherModeViewController teacherAccess;
      [Inject] private TeacherMode teacherMode;
      [Inject] private IAnalytics analytics;

      [SerializeField] private Button toggle;
      [SerializeField] private Image image;
      [SerializeField] private Sprite activeSprite;
      [SerializeField] private Sprite inactiveSprite;

      public void Start()
      {
         this.toggle.onClick.AddListener(this.OnToggleRequest);
         this.Refresh();
      }

      private void OnDestroy()
      {
         this.toggle.onClick.RemoveListener(this.OnToggleRequest);
      }

      private void OnToggleRequest()
      {
         if (this.teacherMode.Active)
         {
            this.SetTeacherMode(false);
         }
         else
         {
            this.ToggleRequestAsync().Forget();
         }
      }

      private async UniTask ToggleRequestAsync()
      {
         // True means the request was cancelled, either by the code view closing without a valid
         // code or by this object being destroyed; teacher mode then stays off.
         bool cancelled = await this.teacherAccess.RequestAccess(this.GetCancellationTokenOnDestroy())
            .SuppressCancellationThrow();
         if (!cancelled)
         {
            this.SetTeacherMode(true);
         }
      }

      private void SetTeacherMode(bool active)
      {
         analytics.LogEvent("Toggle Teacher Mode", new Dictionary<string, object>
         {
            ["enable"] = active
         });

         teacherMode.Active = active;
         // The sprite follows only the state read in Start and the changes made here.
         Refresh(active);
      }

      private void Refresh()
      {
         this.Refresh(this.teacherMode.Active);
      }

      private void Refresh(bool active)
      {
         this.image.sprite = active ? this.activeSprite : this.inactiveSprite;
      }
   }
}
