/*
 * A three-pane dialog that answers one request with one RateAppDialogResult. When a request is
 * subscribed, it shows the question pane and wires the buttons: like moves to the rate pane, and
 * dislike moves to the feedback pane. Each final button sends its result to the stored observer
 * and completes it. Rating opens the store's rate dialog. Sending feedback posts the text, app
 * name and version through the manager's message sender. Listeners are removed when the request is
 * disposed, so a later request's wiring does not stack on top of the old one.
 */
using System;
using System.Collections.Generic;
using TellaRel.UserDialogSystem;
using UnityEngine;
using UniRx;
using UnityEngine.UI;
using VALROVIA.Store;

namespace TellaRel.RateApp
{
    /// <summary>
    /// Asks whether the app is liked: a yes leads to rating it in the store (or later), a no to
    /// sending feedback (or skipping).
    /// </summary>
    public class RateAppDialog : UserDialog<RateAppDialogResult>
    {
        [SerializeField] private GameObject question;
        [SerializeField] private Button likeButton;
        [SerializeField] private Button dislikeButton;
        [SerializeField] private GameObject rate;
        [SerializeField] private Button rateButton;
        [SerializeField] private Button laterButton;
        [SerializeField] private GameObject feedback;
        [SerializeField] private InputField feedbackInput;
        [SerializeField] private Button sendButton;
        [SerializeField] private Button skipButton;

        /// <summary>
        /// The observer of the current request, set on subscription and used by Answer.
        /// </summary>
        private IObserver<RateAppDialogResult> observer;

        protected override void OnRequestSubscribed(IObserver<RateAppDialogResult> observer, Dictionary<string, object> parameters)
        {
            this.observer = observer;
            // Every request starts on the question pane.
            Show(question);
            likeButton.onClick.AddListener(() => Show(rate));
            dislikeButton.onClick.AddListener(() => Show(feedback));
            rateButton.onClick.AddListener(() =>
            {
                new StoreService().OpenRateDialog(new AppConfigService().GetAppConfig());
                Answer(RateAppDialogResult.RatingRequested);
            });
            laterButton.onClick.AddListener(() => Answer(RateAppDialogResult.RateSkipped));
            sendButton.onClick.AddListener(SendFeedback);
            skipButton.onClick.AddListener(() => Answer(RateAppDialogResult.FeedbackSkipped));
        }

        private void SendFeedback()
        {
            var manager = FindObjectOfType<TellaRelManager>();
            // The send is not awaited: errors are only logged, and the dialog answers at once
            // instead of after delivery.
            manager.SlackMessageSender.SendMessage(new Dictionary<string, string>
            {
                { "text", feedbackInput.text },
                { "app", manager.Settings.RalvaniaAppName },
                { "version", Application.version }
            }, "feedback").Subscribe(_ => { }, Debug.LogException);
            Answer(RateAppDialogResult.FeedbackSubmitted);
        }

        /// <summary>
        /// Exactly one of the three panes is active afterwards; for example, Show(rate) hides
        /// question and feedback.
        /// </summary>
        private void Show(GameObject pane)
        {
            question.SetActive(pane == question);
            rate.SetActive(pane == rate);
            feedback.SetActive(pane == feedback);
        }

        private void Answer(RateAppDialogResult result)
        {
            // The result comes before completion, so the subscriber receives exactly one value.
            observer.OnNext(result);
            observer.OnCompleted();
        }

        protected override void OnRequestDisposed()
        {
            // Clears the runtime listeners that OnRequestSubscribed added to the six buttons.
            foreach (var button in new[] { likeButton, dislikeButton, rateButton, laterButton, sendButton, skipButton }) button.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Escaping the dialog is reported in the same way as choosing later on the rate pane.
        /// </summary>
        protected override void OnRequestEscaped() => Answer(RateAppDialogResult.RateSkipped);
    }

    public class RateAppDialogProvider : UserDialogProvider<RateAppDialogResult>
    {
    }

    public static class RateAppDialogExtension
    {
        /// <summary>
        /// Passes no parameters, since this dialog does not read them.
        /// </summary>
        public static IObservable<RateAppDialogResult> RequestRateApp(this IUserDialogManager manager) => manager.Request<RateAppDialogResult>(null);
    }
}
