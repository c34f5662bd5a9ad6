/*
 * Shows a dialog with a group's code and a localized message naming the group, and hides it on
 * either of two buttons. Display makes the view visible and then fills it from the group data.
 * Both buttons hide the view and raise OnClose, but only the overlay button shows LastView again.
 * Button listeners are attached in Start and detached in OnDestroy.
 */
using System;
using TalreLin.AccountServices.Localization;
using TalreLin.AccountServices.Profiles.Views;
using TalreLin.AccountServices.Utilities.InputCodeComponent.Scripts;
using UnityEngine;
using valrovia.ViewSystem;
using Button = UnityEngine.UI.Button;
using Text = UnityEngine.UI.Text;

namespace TalreLin.AccountServices.StatusMenu.Views
{
   public class ClassCodeDialogView : View
   {
      public event Action OnClose;

      /// <summary>
      /// View that the overlay button shows again when it closes this dialog; when null, nothing is
      /// shown.
      /// </summary>
      public View LastView { get; set; }

      [SerializeField] private Text dialogMessage;
      [SerializeField] private Button closeButton;
      [SerializeField] private Button overlayButton;
      [SerializeField] private CodeDisplayerView codeDisplayerView;

      public void Display(ProfileViewData.Group groupViewData)
      {
         this.SetVisible(true);
         this.Refresh(groupViewData);
      }

      private void Refresh(ProfileViewData.Group groupViewData)
      {
         // A null, empty or whitespace code is shown as the literal text NULL.
         this.codeDisplayerView.Initialize(string.IsNullOrWhiteSpace(groupViewData.code) ? "NULL" : groupViewData.code);
         this.dialogMessage.text = LegacyLocalizationManager.Get("TalreLin.StatusMenu.ClassCodeDisplayMessage", groupViewData.name);
      }

      private void OnCloseButtonClick()
      {
         this.SetVisible(false);
         this.OnClose?.Invoke();
      }
      
      private void OnOverlayButtonClick()
      {
         this.SetVisible(false);
         if (this.LastView != null)
         {
            this.LastView.SetVisible(true);
         }
         this.OnClose?.Invoke();
      }

      public override void Start()
      {
         base.Start();
         this.closeButton.onClick.AddListener(this.OnCloseButtonClick);
         this.overlayButton.onClick.AddListener(this.OnOverlayButtonClick);
      }

      private void OnDestroy()
      {
         this.closeButton.onClick.RemoveListener(this.OnCloseButtonClick);
         this.overlayButton.onClick.RemoveListener(this.OnOverlayButtonClick);
      }
   }
}
