using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UniRx;
using UnityEngine.Networking;

namespace VALROVIA.Backend
{
    /// <summary>
    /// A call to the maker's servers that failed, with the status and body of the answer.
    /// </summary>
    public class BackendExceptionBase : Exception
    {
        public BackendExceptionBase(long statusCode, string text, Exception innerException) : base("HTTP " + statusCode + " " + text, innerException)
        {
            StatusCode = statusCode;
            Text = text;
        }

        public long StatusCode { get; }
        public string Text { get; }
    }

    /// <summary>
    /// One HTTP call to the maker's servers, with the bearer token and the extra headers every
    /// request carries.
    /// </summary>
    public static class BackendRequest
    {
        public static UnityWebRequest Create(string method, string url, string accessToken, string body = null, string contentType = "application/json", IDictionary<string, string> headers = null)
        {
            var request = new UnityWebRequest(url, method) { downloadHandler = new DownloadHandlerBuffer() };
            if (body != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body)) { contentType = contentType };
            }
            if (!string.IsNullOrEmpty(accessToken))
            {
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }
            if (headers != null)
            {
                foreach (var header in headers)
                {
                    request.SetRequestHeader(header.Key, header.Value);
                }
            }
            return request;
        }

        /// <summary>
        /// The response text; a failed request throws Cysharp's UnityWebRequestException.
        /// </summary>
        public static async UniTask<string> SendAsync(UnityWebRequest request, CancellationToken cancellationToken = default)
        {
            using (request)
            {
                await request.SendWebRequest().ToUniTask(cancellationToken: cancellationToken);
                cancellationToken.ThrowIfCancellationRequested();
                return request.downloadHandler.text;
            }
        }

        /// <summary>
        /// The response text when subscribed; a failed request fails with UniRx's WebRequestErrorException.
        /// </summary>
        public static IObservable<string> Observe(Func<UnityWebRequest> request)
        {
            return Observable.Defer(() => ObservableWebRequest.Send(request()));
        }

        public static string Query(params (string name, string value)[] parameters)
        {
            var text = new StringBuilder();
            foreach (var (name, value) in parameters)
            {
                if (value == null) continue;
                text.Append(text.Length == 0 ? "" : "&").Append(Uri.EscapeDataString(name)).Append('=').Append(Uri.EscapeDataString(value));
            }
            return text.ToString();
        }
    }
}
