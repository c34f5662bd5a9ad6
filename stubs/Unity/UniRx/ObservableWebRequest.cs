// Stand-in for UniRx's ObservableWebRequest extension and its WebRequestErrorException.
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace UniRx
{
    public class WebRequestErrorException : Exception
    {
        public WebRequestErrorException(UnityWebRequest request) : base(request.error)
        {
            WebRequest = request;
            RawErrorMessage = request.error;
            StatusCode = request.responseCode;
            HasResponse = request.responseCode > 0;
            ResponseHeaders = request.GetResponseHeaders();
            Text = request.downloadHandler?.text;
        }

        public string RawErrorMessage { get; }
        public bool HasResponse { get; }
        public string Text { get; }
        public long StatusCode { get; }
        public Dictionary<string, string> ResponseHeaders { get; }
        public UnityWebRequest WebRequest { get; }

        public override string ToString() => string.IsNullOrEmpty(Text) ? RawErrorMessage : RawErrorMessage + " " + Text;
    }

    public static class ObservableWebRequest
    {
        /// <summary>Sends the request when subscribed; emits the response text, or fails with WebRequestErrorException.</summary>
        public static IObservable<string> Post(UnityWebRequest request, IDictionary<string, string> headers = null, IProgress<float> progress = null, int timeout = 0)
            => Send(request, headers, timeout);

        public static IObservable<string> Send(UnityWebRequest request, IDictionary<string, string> headers = null, int timeout = 0)
            => Observable.Create<string>(observer =>
            {
                if (headers != null)
                    foreach (var header in headers) request.SetRequestHeader(header.Key, header.Value);
                if (timeout > 0) request.timeout = timeout;
                request.downloadHandler ??= new DownloadHandlerBuffer();
                request.SendWebRequest().completed += _ =>
                {
                    if (request.result == UnityWebRequest.Result.Success)
                    {
                        observer.OnNext(request.downloadHandler.text);
                        observer.OnCompleted();
                    }
                    else
                    {
                        observer.OnError(new WebRequestErrorException(request));
                    }
                };
                return Disposable.Empty;
            });
    }
}
