/*
 * Runs the age-entry parents' gate dialog. When a request subscribes, it wires the buttons and
 * input field, then checks the typed number by subtracting it from the current year. A result from
 * 18 to 149 emits AgeVerified and completes the observer. Closing, which is offered only when the
 * request carries closeButton, emits CloseWithoutVerifyingAge. Invalid input logs analytics and
 * shakes the field.
 */
using System;
using System.Collections.Generic;
using TalreLin.Analytics;
using TellaRel.UserDialogSystem;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel
{
	public class ParentsGateDialog : UserDialog<ParentsGateDialogResult>
	{
		[SerializeField]
		private Button okButton;

		[SerializeField]
		private Button closeButton;

		[SerializeField]
		private Button overlayButton;

		[SerializeField]
		private Animator animator;

		[SerializeField]
		private InputField inputField;

		private IObserver<ParentsGateDialogResult> observer;

		private IAnalytics analytics;

        public override void Start()
        {
            base.Start();
			analytics = GameObject.FindObjectOfType<TellaRelManager>()?.Analytics;
        }

        protected override void OnRequestSubscribed(IObserver<ParentsGateDialogResult> observer,
			Dictionary<string, object> parameters)
		{
			this.observer = observer;

			// The overlay closes the dialog only when the request allows closing; otherwise it
			// stays non-interactable.
			overlayButton.interactable = false;
			okButton.onClick.AddListener(HandleOK);
			if (parameters != null && parameters.ContainsKey("closeButton"))
			{
				closeButton.gameObject.SetActive(true);
				closeButton.onClick.AddListener(HandleClose);

				overlayButton.interactable = true;
				overlayButton.onClick.AddListener(HandleClose);
			}
			else
			{
				closeButton.gameObject.SetActive(false);
			}

			inputField.Select();
			inputField.ActivateInputField();
			inputField.onEndEdit.AddListener(CheckEditStatus);
		}

		private void CheckEditStatus(string status)
		{
			Debug.Log("CheckEditStatus status:" + status);
			// Without an on-screen keyboard, end-of-edit does nothing, and submission relies on
			// Update instead.
			if (inputField.touchScreenKeyboard == null)
			{
				Debug.Log("null keyboard");
				return;
			}
			if( (inputField.touchScreenKeyboard.status == TouchScreenKeyboard.Status.Done))
			{
				HandleOK();
			} 
		}

		protected override void OnRequestDisposed()
		{
			ClearListeners();
		}

		protected override void OnRequestEscaped()
		{
		}

		private void ClearListeners()
		{
			okButton.onClick.RemoveAllListeners();
			closeButton.onClick.RemoveAllListeners();
			overlayButton.onClick.RemoveAllListeners();
			inputField.onEndEdit.RemoveListener(CheckEditStatus);
		}

		private void HandleOK()
		{
			if (int.TryParse(inputField.text, out int age))
			{
				// If the current year is Y, entering Y-18 passes, Y-17 fails, and Y-150 fails.
				int computedAge = (DateTime.Now.Year - age);
				if (computedAge >= 18 && computedAge < 150)
				{
					PassedAgeValidation();
				}
				else
				{
					FailedValidation();
				}
			}
			else
			{
				FailedValidation();
			}

			// The field is cleared after every attempt, pass or fail, which also disables OK in
			// the next Update.
			inputField.text = "";
		}

		private void PassedAgeValidation()
		{
			analytics?.LogEvent("Parent Gate Passed Age Validation");

			if (inputField.touchScreenKeyboard != null)
			{
				inputField.touchScreenKeyboard.active = false;
			}

			observer.OnNext(ParentsGateDialogResult.AgeVerified);
			observer.OnCompleted();

			// Clearing the listeners means later button clicks no longer reach this observer.
			ClearListeners();
		}

		private void FailedValidation()
		{
			analytics?.LogEvent("Parent Gate Failed Age Validation");
			animator.SetTrigger("shakeInputField");
		}

		private void HandleClose()
		{
			analytics?.LogEvent("Parent Gate Closed Without Verifying Age");

			observer.OnNext(ParentsGateDialogResult.CloseWithoutVerifyingAge);
			observer.OnCompleted();

			ClearListeners();
		}

		protected override void Update()
		{
			base.Update();

			// The focus animation follows the field's focus in the editor and the on-screen
			// keyboard's visibility elsewhere.
			animator.SetBool("inputFieldFocused", Application.isEditor? inputField.isFocused : TouchScreenKeyboard.visible);
			okButton.interactable = inputField.text.Length > 0;

			if (okButton.interactable)
			{
				// Four characters submit at once, so a four-digit entry needs no OK tap.
				if (Input.GetKeyUp(KeyCode.KeypadEnter) || Input.GetKeyUp(KeyCode.Return) || inputField.text.Length == 4)
				{
					// hit enter key behaves exactly as if OK button got hit
					HandleOK();
				}
			}
		}
    }
}
