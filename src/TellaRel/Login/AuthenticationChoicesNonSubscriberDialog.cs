/*
 * Shows the login, sign-up or skip dialog offered to users without a subscription, and reports one
 * choice to the stored observer. Subscribing stores the observer, disables the overlay and
 * attaches the three button handlers. Each handler sends its result, completes the observer and
 * clears the listeners. Disposal also clears them, so no handler outlives the request.
 */
using UnityEngine;
using UnityEngine.UI;
using TellaRel.UserDialogSystem;

namespace TellaRel.Login
{
	public class AuthenticationChoicesNonSubscriberDialog : UserDialog<AuthenticationChoicesNonSubscriberDialogResult>
	{
		[SerializeField] Button loginButton;
		[SerializeField] Button signupButton;
		[SerializeField] Button skipButton;
		/// <summary>
		/// Disabled on subscribe and given no listener, so only the three choice buttons can end
		/// the dialog.
		/// </summary>
		[SerializeField] Button overlayButton;

		System.IObserver<AuthenticationChoicesNonSubscriberDialogResult> observer;
		
		/// <summary>
		/// Parameters are ignored, which is why the extension can request this dialog with null.
		/// </summary>
		protected override void OnRequestSubscribed(System.IObserver<AuthenticationChoicesNonSubscriberDialogResult> observer, System.Collections.Generic.Dictionary<string, object> parameters)
		{
			this.observer = observer;
			overlayButton.interactable = false;
			loginButton.onClick.AddListener(HandleLogin);
            signupButton.onClick.AddListener(HandleSignup);
            skipButton.onClick.AddListener(HandleSkip);
		}
		
		protected override void OnRequestDisposed()
		{
			ClearListeners();
		}
		
		/// <summary>
		/// Escape sends no result and no completion from this class.
		/// </summary>
		protected override void OnRequestEscaped() { }
		
		void ClearListeners()
		{
			loginButton.onClick.RemoveAllListeners();
			signupButton.onClick.RemoveAllListeners();
            skipButton.onClick.RemoveAllListeners();
			overlayButton.onClick.RemoveAllListeners();
		}
		
		void HandleLogin()
		{
			observer.OnNext(AuthenticationChoicesNonSubscriberDialogResult.Login);
			observer.OnCompleted();
			ClearListeners();
		}
        /// <summary>
        /// Same order as the other handlers: result first, then completion, then listener removal,
        /// so no second click can reach a completed observer.
        /// </summary>
        private void HandleSignup()
        {
            observer.OnNext(AuthenticationChoicesNonSubscriberDialogResult.Signup);

            observer.OnCompleted();
            ClearListeners();
        }

        private void HandleSkip()
        {
            observer.OnNext(AuthenticationChoicesNonSubscriberDialogResult.Skip);

            observer.OnCompleted();
            ClearListeners();
        }
	}
}
