using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using VALROVIA.Backend.UserBackend;

namespace Ralvania.Profiles
{
    public delegate void ProfileHandler(IProfile profile);

    /// <summary>
    /// Where a profile's resource lives in its cloud storage.
    /// </summary>
    public interface IProfileCloudResourcePathProvider
    {
        string GetRemoteResourcePath(IProfile profile, string resource);
    }

    /// <summary>
    /// The profiles kept on this device and the one chosen.
    /// </summary>
    public interface IProfileManager : IEnumerable<IProfile>
    {
        IProfile Current { get; set; }
        int Count { get; }
        event ProfileHandler onSelected;
        bool Contains(IProfile profile);
        IProfile Get(string id);
        void Add(IProfile profile);
        void Update(IProfile profile);
        void Remove(IProfile profile);
    }

    public class ProfileManager : IProfileManager
    {
        private readonly List<IProfile> profiles = new List<IProfile>();
        private readonly int capacity;
        private IProfile current;

        public event ProfileHandler onSelected;

        /// <summary>Raised after each change of the list or of a profile.</summary>
        public event Action onChanged;

        public ProfileManager(int capacity)
        {
            this.capacity = capacity;
        }

        public ProfileManager(IEnumerable<Profile> profiles) : this(int.MaxValue)
        {
            this.profiles.AddRange(profiles);
        }

        public IProfile Current
        {
            get => current;
            set
            {
                if (value != null && !Contains(value)) throw new ProfileException(value, "{0} is not managed");
                current = value;
                onSelected?.Invoke(value);
                onChanged?.Invoke();
            }
        }

        public int Count => profiles.Count;

        public bool Contains(IProfile profile) => profile != null && profiles.Any(p => p.Id == profile.Id);

        public IProfile Get(string id) => profiles.FirstOrDefault(p => p.Id == id);

        public void Add(IProfile profile)
        {
            if (Contains(profile)) throw new ProfileException(profile, "{0} is already managed");
            if (profiles.Count >= capacity) throw new ProfileException(profile, "no room for {0}");
            profiles.Add(profile);
            onChanged?.Invoke();
        }

        /// <summary>Takes the profile's new values in place of the kept one's.</summary>
        public void Update(IProfile profile)
        {
            var index = profiles.FindIndex(p => p.Id == profile.Id);
            if (index < 0) throw new ProfileException(profile, "{0} is not managed");
            profiles[index] = profile;
            if (current != null && current.Id == profile.Id) current = profile;
            onChanged?.Invoke();
        }

        public void Remove(IProfile profile)
        {
            profiles.RemoveAll(p => p.Id == profile.Id);
            if (current != null && current.Id == profile.Id) current = null;
            onChanged?.Invoke();
        }

        public IEnumerator<IProfile> GetEnumerator() => profiles.ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Removes its observer from the list when disposed.
    /// </summary>
    public class Unsubscriber<T> : IDisposable
    {
        private readonly List<IObserver<T>> observers;
        private readonly IObserver<T> observer;

        public Unsubscriber(List<IObserver<T>> observers, IObserver<T> observer)
        {
            this.observers = observers;
            this.observer = observer;
        }

        public void Dispose() => observers.Remove(observer);
    }

    public static class ProfileExtensions
    {
        /// <summary>Whether the profile is kept on the profile service, as the "auto" profile is not.</summary>
        public static bool IsOnline(this IProfile profile) => profile is Profile p && p.online;

        public static IEnumerable<GroupInfo> GetGroups(this IProfile profile) => (profile as Profile)?.groups ?? Enumerable.Empty<GroupInfo>();

        public static void SetGroups(this IProfile profile, IEnumerable<GroupInfo> groups) => (profile as Profile)?.SetGroups(groups);

        /// <summary>
        /// The path of one of the profile's files in the user's cloud storage: the profile's folder,
        /// then the app's bundle id.
        /// </summary>
        public static string GetCloudResourcePath(this IProfile profile, string resource)
            => GetCloudFolder(profile) + BuildEnv.instance.GetPref("BUILD_BUNDLE_ID") + "/" + resource;

        /// <summary>The profile's folder in the user's cloud storage.</summary>
        public static string GetCloudFolder(this IProfile profile) => "profiles/" + profile.Id + "/";
    }
}
