/*
 * Sends JSON requests to the user backend and reads typed replies: GroupService and StudentService
 * each turn one call into a method and a path under the endpoint and hand it to
 * UserBackendClient.Send. Send serializes a non-null body to JSON, attaches the access token of
 * whatever authenticator the delegate returns at that moment, awaits BackendRequest and
 * deserializes the reply text into the requested type. A UnityWebRequestException from the request
 * is rethrown as a BackendExceptionBase with the same response code and text; other exceptions,
 * such as a JSON error, pass through unchanged.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using VALROVIA.Backend.Authenticator;

namespace VALROVIA.Backend.UserBackend
{
    /// <summary>
    /// A class a teacher made, with its join code and the profiles in it.
    /// </summary>
    [Serializable]
    public class GroupInfo
    {
        [Serializable]
        public class Member
        {
            [JsonProperty("id")] public string Id;
        }

        [JsonProperty("id")] public string Id;
        [JsonProperty("name")] public string Name;
        [JsonProperty("code")] public string Code;
        [JsonProperty("profiles")] public Member[] Profiles = new Member[0];
    }

    public interface IGroupService
    {
        UniTask<GroupInfo[]> GetGroupsInfo(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Calls the user backend for the signed-in user.
    /// </summary>
    public class UserBackendClient
    {
        private readonly string endpoint;
        /// <summary>
        /// Called again on every Send, so the token follows the current sign-in; when it returns
        /// null, a null token is passed on.
        /// </summary>
        private readonly Func<IAuthenticator> authenticator;

        public UserBackendClient(string endpoint, Func<IAuthenticator> authenticator)
        {
            // Stripping trailing slashes lets paths that start with '/' join with a single slash:
            // an endpoint ending in "api/" plus "/groups" gives "api/groups", not "api//groups".
            this.endpoint = endpoint.TrimEnd('/');
            this.authenticator = authenticator;
        }

        /// <summary>The response as T; a failed call throws a BackendExceptionBase.</summary>
        public async UniTask<T> Send<T>(string method, string path, object body, CancellationToken cancellationToken)
        {
            try
            {
                var text = await BackendRequest.SendAsync(
                    BackendRequest.Create(method, endpoint + path, authenticator()?.AccessToken, body == null ? null : JsonConvert.SerializeObject(body)), cancellationToken);
                return JsonConvert.DeserializeObject<T>(text);
            }
            catch (UnityWebRequestException e)
            {
                throw new BackendExceptionBase(e.ResponseCode, e.Text, e);
            }
        }
    }

    public class GroupService : IGroupService
    {
        private readonly UserBackendClient client;

        public GroupService(UserBackendClient client)
        {
            this.client = client;
        }

        public UniTask<GroupInfo[]> GetGroupsInfo(CancellationToken cancellationToken = default)
            => client.Send<GroupInfo[]>("GET", "/groups", null, cancellationToken);
    }
}

namespace UserBackend.Student
{
    [Serializable]
    public class UserStudentInfo
    {
        [JsonProperty("id")] public string Id;
        [JsonProperty("userName")] public string UserName;

        public UserStudentInfo(string id, string userName)
        {
            Id = id;
            UserName = userName;
        }
    }

    public interface IStudentService
    {
        UniTask<UserStudentInfo> GetStudent(string id, CancellationToken cancellationToken = default);

        UniTask UpdateStudent(UserStudentInfo student, CancellationToken cancellationToken = default);
    }

    public class StudentService : IStudentService
    {
        private readonly VALROVIA.Backend.UserBackend.UserBackendClient client;

        public StudentService(VALROVIA.Backend.UserBackend.UserBackendClient client)
        {
            this.client = client;
        }

        public UniTask<UserStudentInfo> GetStudent(string id, CancellationToken cancellationToken = default)
            => client.Send<UserStudentInfo>("GET", "/students/" + Uri.EscapeDataString(id), null, cancellationToken);

        public async UniTask UpdateStudent(UserStudentInfo student, CancellationToken cancellationToken = default)
            => await client.Send<UserStudentInfo>("PUT", "/students/" + Uri.EscapeDataString(student.Id), student, cancellationToken);
    }
}
