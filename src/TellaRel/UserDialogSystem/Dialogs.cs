/*
 * Three dialog kinds read their texts from a parameter dictionary when a request subscribes. Each
 * wires its button clicks to send one result to the request's observer and complete it, and
 * removes those listeners when the request is disposed. Keys read with the indexer must be present
 * or the lookup throws, and a title or second button whose text is empty is hidden. Only the
 * cancellable alert answers an escape, with Cancelled; the other two ignore it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.UserDialogSystem
{
    public enum AlertDialogResult
    {
        Confirmed
    }

    public enum ChoiceDialogResult
    {
        Yes,
        No
    }

    public enum CancellableAlertDialogResult
    {
        Confirmed,
        Cancelled
    }

    /// <summary>
    /// A title, a message and one button.
    /// </summary>
    public class AlertDialog : UserDialog<AlertDialogResult>
    {
        [SerializeField] private Text title;
        [SerializeField] private Text message;
        [SerializeField] private Button button;
        [SerializeField] private Text buttonText;

        protected override void OnRequestSubscribed(IObserver<AlertDialogResult> observer, Dictionary<string, object> parameters)
        {
            // The title is optional here, unlike in ChoiceDialog, and a missing or non-string
            // value hides it.
            title.text = parameters.TryGetValue("title", out var t) ? t as string : null;
            title.gameObject.SetActive(!string.IsNullOrEmpty(title.text));
            // The message and button keys must be present, or the lookup throws
            // KeyNotFoundException.
            message.text = parameters["message"] as string;
            buttonText.text = parameters["button"] as string;
            button.onClick.AddListener(() =>
            {
                observer.OnNext(AlertDialogResult.Confirmed);
                observer.OnCompleted();
            });
        }

        /// <summary>
        /// Without this, each request's listener would stay on the button, and one click would also
        /// answer every earlier observer.
        /// </summary>
        protected override void OnRequestDisposed() => button.onClick.RemoveAllListeners();

        /// <summary>
        /// An escape leaves the dialog open, so only the button gives a result.
        /// </summary>
        protected override void OnRequestEscaped()
        {
        }
    }

    public class AlertDialogProvider : UserDialogProvider<AlertDialogResult>
    {
    }

    /// <summary>
    /// A question with a yes button and, when given its text, a no button.
    /// </summary>
    public class ChoiceDialog : UserDialog<ChoiceDialogResult>
    {
        [SerializeField] private Text title;
        [SerializeField] private Text message;
        [SerializeField] private Button yesButton;
        [SerializeField] private Text yesText;
        [SerializeField] private Button noButton;
        [SerializeField] private Text noText;

        protected override void OnRequestSubscribed(IObserver<ChoiceDialogResult> observer, Dictionary<string, object> parameters)
        {
            // The title key must be present, but its value may be empty, which hides the title.
            title.text = parameters["title"] as string;
            title.gameObject.SetActive(!string.IsNullOrEmpty(title.text));
            message.text = parameters["message"] as string;
            yesText.text = parameters["yes"] as string;
            noText.text = parameters["no"] as string;
            // A null or empty no text gives a one-button dialog that can only answer Yes.
            noButton.gameObject.SetActive(!string.IsNullOrEmpty(noText.text));
            void Answer(ChoiceDialogResult result)
            {
                observer.OnNext(result);
                observer.OnCompleted();
            }
            yesButton.onClick.AddListener(() => Answer(ChoiceDialogResult.Yes));
            noButton.onClick.AddListener(() => Answer(ChoiceDialogResult.No));
        }

        protected override void OnRequestDisposed()
        {
            yesButton.onClick.RemoveAllListeners();
            noButton.onClick.RemoveAllListeners();
        }

        protected override void OnRequestEscaped()
        {
        }
    }

    public class ChoiceDialogProvider : UserDialogProvider<ChoiceDialogResult>
    {
    }

    /// <summary>
    /// A message with a button, which the user may also close.
    /// </summary>
    public class CancellableAlertDialog : UserDialog<CancellableAlertDialogResult>
    {
        [SerializeField] private Text message;
        [SerializeField] private Button button;
        [SerializeField] private Text buttonText;
        [SerializeField] private Button closeButton;

        /// <summary>
        /// Kept from subscription because OnRequestEscaped, which the close button calls, receives
        /// no observer.
        /// </summary>
        private IObserver<CancellableAlertDialogResult> observer;

        protected override void OnRequestSubscribed(IObserver<CancellableAlertDialogResult> observer, Dictionary<string, object> parameters)
        {
            this.observer = observer;
            message.text = parameters["message"] as string;
            buttonText.text = parameters["button"] as string;
            button.onClick.AddListener(() => Answer(CancellableAlertDialogResult.Confirmed));
            // The close button counts as an escape and answers Cancelled.
            closeButton.onClick.AddListener(OnRequestEscaped);
        }

        private void Answer(CancellableAlertDialogResult result)
        {
            observer.OnNext(result);
            observer.OnCompleted();
        }

        protected override void OnRequestDisposed()
        {
            button.onClick.RemoveAllListeners();
            closeButton.onClick.RemoveAllListeners();
        }

        /// <summary>
        /// Unlike in the other two dialogs, an escape here ends the request with Cancelled.
        /// </summary>
        protected override void OnRequestEscaped() => Answer(CancellableAlertDialogResult.Cancelled);
    }

    public class CancellableAlertDialogProvider : UserDialogProvider<CancellableAlertDialogResult>
    {
    }
}
