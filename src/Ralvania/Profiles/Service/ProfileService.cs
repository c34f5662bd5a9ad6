/*
 * Two implementations of the profile service. ProfileService sends JSON requests to a REST
 * endpoint with the current authenticator's token. ProfileServiceStub keeps the profiles in a list
 * and answers after a fixed delay. ProfileService resolves the authenticator through a delegate on
 * each request, so one supplied after construction is used; on a 401 it refreshes the token and
 * sends the request one more time. The stub returns copies of its profiles, and gives a new GUID
 * to any profile created with an empty or "auto" id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using VALROVIA.Backend;
using VALROVIA.Backend.Authenticator;

namespace Ralvania.Profiles.Service
{
    /// <summary>
    /// The profiles the signed-in user keeps on the server.
    /// </summary>
    public interface IProfileService
    {
        UniTask<Profile[]> GetProfiles(CancellationToken cancellationToken = default);

        UniTask<Profile> CreateProfile(Profile profile, CancellationToken cancellationToken = default);

        UniTask UpdateProfile(IProfile profile, CancellationToken cancellationToken = default);

        UniTask DeleteProfile(string id, CancellationToken cancellationToken = default);
    }

    public class ProfileService : IProfileService
    {
        private readonly string endpoint;
        /// <summary>
        /// This is a factory, called on each send, so the authenticator can be null at construction
        /// and can be replaced later.
        /// </summary>
        private readonly Func<IAuthenticator> authenticator;

        public ProfileService(string endpoint, Func<IAuthenticator> authenticator)
        {
            // Trailing slashes are trimmed because the paths appended start with "/" or are empty.
            // For example, api/profiles/ becomes api/profiles, and with the path /42 the request
            // goes to api/profiles/42.
            this.endpoint = endpoint.TrimEnd('/');
            this.authenticator = authenticator;
        }

        private async UniTask<string> Send(string method, string path, object body, CancellationToken cancellationToken)
        {
            // The body is serialized once, so the retry sends the same text.
            var text = body == null ? null : JsonConvert.SerializeObject(body);
            try
            {
                return await BackendRequest.SendAsync(BackendRequest.Create(method, endpoint + path, authenticator()?.AccessToken, text), cancellationToken);
            }
            catch (UnityWebRequestException e) when (e.ResponseCode == 401 && authenticator() != null)
            {
                // There is only one refresh and one retry. A second 401, or any other error,
                // propagates to the caller.
                await authenticator().RefreshAccessToken(cancellationToken);
                return await BackendRequest.SendAsync(BackendRequest.Create(method, endpoint + path, authenticator()?.AccessToken, text), cancellationToken);
            }
        }

        public async UniTask<Profile[]> GetProfiles(CancellationToken cancellationToken = default)
            => JsonConvert.DeserializeObject<Profile[]>(await Send("GET", "", null, cancellationToken));

        public async UniTask<Profile> CreateProfile(Profile profile, CancellationToken cancellationToken = default)
            => JsonConvert.DeserializeObject<Profile>(await Send("POST", "", new { profile.id, profile.nickname }, cancellationToken));

        public async UniTask UpdateProfile(IProfile profile, CancellationToken cancellationToken = default)
            => await Send("PUT", "/" + Uri.EscapeDataString(profile.Id), new { nickname = profile.Nickname }, cancellationToken);

        public async UniTask DeleteProfile(string id, CancellationToken cancellationToken = default)
            => await Send("DELETE", "/" + Uri.EscapeDataString(id), null, cancellationToken);
    }

    /// <summary>
    /// Keeps the profiles in memory, answering after a delay in seconds as a server would.
    /// </summary>
    public class ProfileServiceStub : IProfileService
    {
        private readonly List<Profile> profiles;
        private readonly float delay;

        public ProfileServiceStub(IEnumerable<Profile> profiles, float delay)
        {
            this.profiles = profiles.ToList();
            this.delay = delay;
        }

        private UniTask Wait(CancellationToken cancellationToken) => UniTask.Delay(TimeSpan.FromSeconds(delay), cancellationToken: cancellationToken);

        public async UniTask<Profile[]> GetProfiles(CancellationToken cancellationToken = default)
        {
            await Wait(cancellationToken);
            // The copies carry only the id and nickname, so online, updated and groups come back
            // at their defaults.
            return profiles.Select(p => new Profile(p.Id, p.Nickname)).ToArray();
        }

        public async UniTask<Profile> CreateProfile(Profile profile, CancellationToken cancellationToken = default)
        {
            await Wait(cancellationToken);
            // An empty or "auto" id is replaced by a new GUID, so the placeholder profile gets its
            // own id. Any other id is kept as given, even if the list already holds it.
            var created = new Profile(string.IsNullOrEmpty(profile.Id) || profile.Id == Profile.AutoId ? Guid.NewGuid().ToString() : profile.Id, profile.Nickname);
            profiles.Add(created);
            return created;
        }

        public async UniTask UpdateProfile(IProfile profile, CancellationToken cancellationToken = default)
        {
            await Wait(cancellationToken);
            // An unknown id throws, after the delay, as a failed request would.
            var existing = profiles.FirstOrDefault(p => p.Id == profile.Id) ?? throw new ProfileException(profile, "{0} is not on the service");
            existing.nickname = profile.Nickname;
        }

        public async UniTask DeleteProfile(string id, CancellationToken cancellationToken = default)
        {
            await Wait(cancellationToken);
            // Deleting an id that is not in the list does nothing.
            profiles.RemoveAll(p => p.Id == id);
        }
    }
}
