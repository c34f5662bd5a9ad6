/*
 * Two sign-in views that turn button clicks into events and show states chosen by their callers.
 * LoginScreenView's public state methods are presets of one private Show, which sets the status
 * text and which buttons are visible. SharedLoginScreenView shows one user's name with continue
 * and don't-use buttons, plus a spinner state that disables both buttons.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;

namespace TellaRel.Login
{
    /// <summary>
    /// The sign-in screen: log in or sign up in the browser, a status while it is open, cancel,
    /// and the error with a retry.
    /// </summary>
    public class LoginScreenView : View
    {
        [SerializeField] private Button loginButton;
        [SerializeField] private Button signUpButton;
        [SerializeField] private Button cancelButton;
        [SerializeField] private Button retryButton;
        [SerializeField] private Text status;

        public event Action OnAttemptLoginClick;
        public event Action OnAttemptSignUpClick;
        public event Action OnCancelLoginClick;
        public event Action OnRetryLoginClick;

        public bool UseFullscreenBrowser { get; set; }

        public override void Start()
        {
            base.Start();
            // Listeners are added in Start, so clicks before Start raise nothing. The lambdas read
            // the events at click time, so handlers subscribed later still run.
            loginButton.onClick.AddListener(() => OnAttemptLoginClick?.Invoke());
            signUpButton.onClick.AddListener(() => OnAttemptSignUpClick?.Invoke());
            cancelButton.onClick.AddListener(() => OnCancelLoginClick?.Invoke());
            retryButton.onClick.AddListener(() => OnRetryLoginClick?.Invoke());
            // Starts with an empty status and only the login and sign-up buttons visible.
            Show(null, true, false, false);
        }

        /// <summary>
        /// While the browser is open, only cancel is visible. For example, AttemptLogin sets the
        /// status text, hides login and sign-up, shows cancel and hides retry.
        /// </summary>
        public void AttemptLogin() => Show("Signing in in the browser...", false, true, false);

        public void AttemptSignUp() => Show("Signing up in the browser...", false, true, false);

        public void OnSuccessfulAuthentication() => Show("Signed in", false, false, false);

        /// <summary>
        /// An error leaves only retry visible, while OnSuccessfulAuthentication hides all four
        /// buttons.
        /// </summary>
        public void ShowError(string message) => Show(message, false, false, true);

        private void Show(string text, bool choices, bool cancel, bool retry)
        {
            // Null text becomes an empty status.
            status.text = text ?? string.Empty;
            loginButton.gameObject.SetActive(choices);
            signUpButton.gameObject.SetActive(choices);
            cancelButton.gameObject.SetActive(cancel);
            retryButton.gameObject.SetActive(retry);
        }
    }

    /// <summary>
    /// Offers a user of the shared keystore: continue as them, or not.
    /// </summary>
    public class SharedLoginScreenView : View
    {
        [SerializeField] private Text username;
        [SerializeField] private Button continueButton;
        [SerializeField] private Button dontUseAccountButton;
        [SerializeField] private GameObject spinner;

        public event Action OnDontUseAccountClick;
        public event Action OnContinueClick;

        public override void Start()
        {
            base.Start();
            continueButton.onClick.AddListener(() => OnContinueClick?.Invoke());
            dontUseAccountButton.onClick.AddListener(() => OnDontUseAccountClick?.Invoke());
            spinner.SetActive(false);
        }

        public void SetUser(string name)
        {
            // Setting a user also ends the busy state: the buttons are enabled again and the
            // spinner is hidden.
            username.text = name;
            continueButton.interactable = true;
            dontUseAccountButton.interactable = true;
            spinner.SetActive(false);
        }

        public void ShowSpinnerAndDisableButtons()
        {
            spinner.SetActive(true);
            continueButton.interactable = false;
            dontUseAccountButton.interactable = false;
        }
    }
}
