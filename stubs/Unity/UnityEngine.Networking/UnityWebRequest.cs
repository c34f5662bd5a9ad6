// Stand-in for the engine's UnityEngine.Networking: UnityWebRequest over HttpClient. The request
// runs on the thread pool and completes on the main loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";

        private static readonly HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true });
        private readonly Dictionary<string, string> requestHeaders = new Dictionary<string, string>();
        private Dictionary<string, string> responseHeaders;

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        public UnityWebRequest(Uri uri)
        {
            url = uri.ToString();
        }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public string url { get; set; }
        public string method { get; set; } = kHttpVerbGET;
        public DownloadHandler downloadHandler { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public int timeout { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public Result result { get; private set; }
        public bool isDone { get; private set; }

        public void SetRequestHeader(string name, string value) => requestHeaders[name] = value;

        public Dictionary<string, string> GetResponseHeaders() => responseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation(this);
            var task = Send();
            task.ContinueWith(_ => EngineLoop.Post(() =>
            {
                isDone = true;
                operation.Complete();
            }));
            return operation;
        }

        private async Task Send()
        {
            try
            {
                using var message = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    message.Content = new ByteArrayContent(uploadHandler.data ?? new byte[0]);
                    if (uploadHandler.contentType != null)
                        message.Content.Headers.TryAddWithoutValidation("Content-Type", uploadHandler.contentType);
                }
                foreach (var header in requestHeaders)
                {
                    if (!message.Headers.TryAddWithoutValidation(header.Key, header.Value))
                    {
                        message.Content ??= new ByteArrayContent(new byte[0]);
                        message.Content.Headers.Remove(header.Key);
                        message.Content.Headers.TryAddWithoutValidation(header.Key, header.Value);
                    }
                }
                // A timeout of zero gives a 100-second limit in this stub; the engine applies no
                // timeout when it is zero.
                using var cancel = new System.Threading.CancellationTokenSource(timeout > 0 ? TimeSpan.FromSeconds(timeout) : TimeSpan.FromSeconds(100));
                using var response = await client.SendAsync(message, cancel.Token);
                var bytes = await response.Content.ReadAsByteArrayAsync();
                responseCode = (long)response.StatusCode;
                responseHeaders = response.Headers.Concat(response.Content.Headers)
                    .GroupBy(h => h.Key).ToDictionary(g => g.Key, g => string.Join(", ", g.SelectMany(h => h.Value)));
                downloadHandler?.Receive(bytes, this);
                if (responseCode >= 400)
                {
                    result = Result.ProtocolError;
                    error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase;
                }
                else
                {
                    result = Result.Success;
                }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
                responseCode = 0;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub; the engine's Dispose releases the request and, by
        /// default, its upload and download handlers.
        /// </summary>
        public void Dispose()
        {
        }

        public static byte[] GenerateBoundary() => Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N"));

        public static byte[] SerializeFormSections(List<IMultipartFormSection> multipartFormSections, byte[] boundary)
        {
            var b = Encoding.UTF8.GetString(boundary);
            using var stream = new MemoryStream();
            void Write(string s)
            {
                var bytes = Encoding.UTF8.GetBytes(s);
                stream.Write(bytes, 0, bytes.Length);
            }
            foreach (var section in multipartFormSections)
            {
                Write("--" + b + "\r\n");
                var disposition = "Content-Disposition: form-data; name=\"" + section.sectionName + "\"";
                if (section.fileName != null) disposition += "; filename=\"" + section.fileName + "\"";
                Write(disposition + "\r\n");
                if (section.contentType != null) Write("Content-Type: " + section.contentType + "\r\n");
                Write("\r\n");
                stream.Write(section.sectionData, 0, section.sectionData.Length);
                Write("\r\n");
            }
            Write("--" + b + "--\r\n");
            return stream.ToArray();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            webRequest = request;
        }

        public UnityWebRequest webRequest { get; }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }

        public void Dispose()
        {
        }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data)
        {
            this.data = data;
        }
    }

    public class DownloadHandler : IDisposable
    {
        public byte[] data { get; private set; }
        public string text => data == null ? null : Encoding.UTF8.GetString(data);
        public bool isDone { get; private set; }

        internal virtual void Receive(byte[] bytes, UnityWebRequest request)
        {
            data = bytes;
            isDone = true;
        }

        public void Dispose()
        {
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>
    /// This stub only keeps the raw bytes; the engine's handler loads them as an asset bundle.
    /// </summary>
    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
    }

    /// <summary>Makes a blank placeholder clip of the downloaded sound.</summary>
    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private readonly Uri uri;
        private AudioClip clip;

        /// <summary>
        /// The audioType argument is ignored in this stub; the engine uses it to decode the
        /// downloaded data into a playable clip.
        /// </summary>
        public DownloadHandlerAudioClip(Uri uri, AudioType audioType)
        {
            this.uri = uri;
        }

        public AudioClip audioClip => clip;

        internal override void Receive(byte[] bytes, UnityWebRequest request)
        {
            base.Receive(bytes, request);
            if (request.responseCode < 400) clip = new AudioClip { name = Path.GetFileName(uri.AbsolutePath) };
        }

        public static AudioClip GetContent(UnityWebRequest www) => (www.downloadHandler as DownloadHandlerAudioClip)?.audioClip;
    }

    public interface IMultipartFormSection
    {
        string sectionName { get; }
        byte[] sectionData { get; }
        string fileName { get; }
        string contentType { get; }
    }

    public class MultipartFormDataSection : IMultipartFormSection
    {
        public MultipartFormDataSection(string name, string data)
        {
            sectionName = name;
            sectionData = Encoding.UTF8.GetBytes(data ?? "");
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName => null;
        public string contentType => null;
    }

    public class MultipartFormFileSection : IMultipartFormSection
    {
        public MultipartFormFileSection(string name, byte[] data, string fileName, string contentType)
        {
            sectionName = name;
            sectionData = data;
            this.fileName = fileName;
            this.contentType = contentType;
        }

        public string sectionName { get; }
        public byte[] sectionData { get; }
        public string fileName { get; }
        public string contentType { get; }
    }
}
