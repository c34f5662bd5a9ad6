/*
 * Exception carrying the details of a failed UnityWebRequest: method, error text, status code,
 * response headers and body text. One constructor takes these values directly; the other reads
 * them from a finished request.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Networking;

namespace TellaRel.Events
{
    public class WebRequestErrorException : Exception
    {

        public string RawErrorMessage { get; private set; }
        public bool HasResponse { get; private set; }
        public string Text { get; private set; }
        public long StatusCode { get; private set; }
        public Dictionary<string, string> ResponseHeaders { get; private set; }
        public UnityWebRequest WebRequest { get; private set; }
        public string Method { get; private set; }

        public WebRequestErrorException(string rawErrorMessage = null, bool hasResponse = false, string text = null,
                                        long statusCode = 0, Dictionary<string, string> headers = null, string method = null)
        {
            RawErrorMessage = rawErrorMessage;
            HasResponse = hasResponse;
            Text = text;
            StatusCode = statusCode;
            ResponseHeaders = headers;
            Method = method;
        }

        public WebRequestErrorException(UnityWebRequest request)
        {
            WebRequest = request;
            Method = request.method;

            RawErrorMessage = request.error;
            ResponseHeaders = request.GetResponseHeaders();
            HasResponse = false;
            StatusCode = request.responseCode;

            // The error text is split on spaces and colons, and a leading number is taken as the
            // status. For example, "404 Not Found" gives StatusCode 404 and HasResponse true,
            // while "Cannot resolve destination host" keeps request.responseCode and HasResponse
            // false.
            var parts = RawErrorMessage.Split(new[] { ' ', ':' });
            if (parts.Length > 0)
            {
                if (int.TryParse(parts[0], out var statusCode))
                {
                    HasResponse = true;
                    StatusCode = statusCode;
                }
            }

            // Body text is read from any download handler except an asset-bundle one.
            if (request.downloadHandler != null && request.downloadHandler.GetType() != typeof(DownloadHandlerAssetBundle))
            {
                Text = request.downloadHandler.text;
            }
        }

        public override string ToString()
        {
            // Returns the raw error, followed by the body text when there is any.
            var sText = Text;
            if (String.IsNullOrEmpty(sText))
            {
                return RawErrorMessage;
            }

            return RawErrorMessage + " " + sText;
        }
    }
}
