using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Ralvania.CloudStorage.Models;
using VALROVIA.Backend.Authenticator;

namespace Ralvania.CloudStorage
{
    /// <summary>
    /// Files of the signed-in user in the cloud, each with metadata and a version identifier.
    /// </summary>
    public interface ICloudStorageService
    {
        /// <summary>The file's metadata; null when there is no such file.</summary>
        UniTask<Metadata> GetMetadata(string path, CancellationToken cancellationToken = default);

        /// <summary>The file with its metadata; null when there is no such file.</summary>
        UniTask<CloudFile> Get(string path, CancellationToken cancellationToken = default);

        /// <summary>
        /// Writes the file over the version the request names (none, to create it); a stale
        /// identifier is refused with a CloudStorageException of status 409.
        /// </summary>
        UniTask<Metadata> Update(UpdateRequest request, string path, CancellationToken cancellationToken = default);

        UniTask Delete(string path, CancellationToken cancellationToken = default);
    }

    public class CloudStorageException : Exception
    {
        public CloudStorageException(long statusCode, string message, Exception innerException = null) : base(message, innerException)
        {
            StatusCode = statusCode;
        }

        public long StatusCode { get; }

        public bool IsConflict => StatusCode == 409;
    }

    public class CloudFile
    {
        public byte[] Data;
        public Metadata Metadata;
    }

}

namespace Ralvania.Synchronization
{
    /// <summary>
    /// A storage service that takes its token from an authenticator, which may come after it was
    /// made, and asks it for a new token when the server refuses the current one.
    /// </summary>
    public interface ICloudStorageServiceWithRefreshableToken : Ralvania.CloudStorage.ICloudStorageService
    {
        IAuthenticator Authenticator { get; set; }
    }
}

namespace Ralvania.CloudStorage.Models
{
    [Serializable]
    public class Metadata
    {
        public string path;
        public string identifier;
        public Dictionary<string, string> metadata = new Dictionary<string, string>();
        public long size;
        public string updated;

        public string GetIdentifier() => identifier;
    }

    public class UpdateRequest
    {
        public byte[] File;
        public IDictionary<string, string> Metadata;
        /// <summary>The version written over; null or empty to create the file.</summary>
        public string Identifier;
    }
}

namespace Ralvania.CloudStorage.Utilities
{
    /// <summary>Text as stored in the cloud: UTF-8.</summary>
    public static class TextBytes
    {
        public static byte[] GetBytes(this string text) => System.Text.Encoding.UTF8.GetBytes(text);

        public static string GetString(this byte[] bytes) => System.Text.Encoding.UTF8.GetString(bytes);
    }
}

namespace Ralvania.CloudStorage.Client
{
    using Ralvania.Synchronization;

    /// <summary>
    /// Cloud storage over HTTP; paths are taken below the service's root folder.
    /// </summary>
    public class CloudStorageService : ICloudStorageServiceWithRefreshableToken
    {
        private readonly string endpoint;
        private readonly string root;

        public CloudStorageService(string endpoint, string root, IAuthenticator authenticator)
        {
            this.endpoint = endpoint.TrimEnd('/');
            this.root = root;
            Authenticator = authenticator;
        }

        public IAuthenticator Authenticator { get; set; }

        private string Url(string path) => endpoint + "/" + string.Join("/", Array.ConvertAll((root + path).Split('/'), Uri.EscapeDataString));

        public async UniTask<Metadata> GetMetadata(string path, CancellationToken cancellationToken = default)
        {
            var text = await Send("GET", Url(path) + "?metadata=true", null, null, cancellationToken);
            return text == null ? null : JsonConvert.DeserializeObject<Metadata>(text);
        }

        public async UniTask<CloudFile> Get(string path, CancellationToken cancellationToken = default)
        {
            var metadata = await GetMetadata(path, cancellationToken);
            if (metadata == null) return null;
            var data = await Send("GET", Url(path), null, null, cancellationToken, true);
            return data == null ? null : new CloudFile { Data = Convert.FromBase64String(data), Metadata = metadata };
        }

        public async UniTask<Metadata> Update(UpdateRequest request, string path, CancellationToken cancellationToken = default)
        {
            var headers = new Dictionary<string, string>
            {
                { "X-Identifier", request.Identifier ?? "" },
                { "X-Metadata", JsonConvert.SerializeObject(request.Metadata ?? new Dictionary<string, string>()) }
            };
            var text = await Send("PUT", Url(path), Convert.ToBase64String(request.File), headers, cancellationToken);
            return JsonConvert.DeserializeObject<Metadata>(text);
        }

        public async UniTask Delete(string path, CancellationToken cancellationToken = default)
        {
            await Send("DELETE", Url(path), null, null, cancellationToken);
        }

        /// <summary>
        /// The response text, or (data: true) the body as base64; null for 404. A refused token is
        /// refreshed once through the authenticator.
        /// </summary>
        private async UniTask<string> Send(string method, string url, string body, Dictionary<string, string> headers, CancellationToken cancellationToken, bool data = false)
        {
            for (var attempt = 0; ; attempt++)
            {
                var request = VALROVIA.Backend.BackendRequest.Create(method, url, Authenticator?.AccessToken, body, "text/plain", headers);
                try
                {
                    using (request)
                    {
                        await request.SendWebRequest().ToUniTask(cancellationToken: cancellationToken);
                        return data ? Convert.ToBase64String(request.downloadHandler.data) : request.downloadHandler.text;
                    }
                }
                catch (UnityWebRequestException e) when (e.ResponseCode == 401 && attempt == 0 && Authenticator != null)
                {
                    await Authenticator.RefreshAccessToken(cancellationToken);
                }
                catch (UnityWebRequestException e) when (e.ResponseCode == 404)
                {
                    return null;
                }
                catch (UnityWebRequestException e)
                {
                    throw new CloudStorageException(e.ResponseCode, method + " " + url + ": " + e.Error, e);
                }
            }
        }
    }
}
