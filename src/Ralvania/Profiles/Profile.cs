using System;
using System.Collections.Generic;
using VALROVIA.Backend.UserBackend;

namespace Ralvania.Profiles
{
    /// <summary>
    /// A child's profile: an id and a nickname.
    /// </summary>
    public interface IProfile
    {
        string Id { get; }
        string Nickname { get; set; }
    }

    /// <summary>
    /// Raised when a profile's own data changes, for the synchronizers that push it.
    /// </summary>
    public interface IInternalProfile
    {
        event Action<IProfile> onInternalUpdate;
    }

    [Serializable]
    public class Profile : IProfile, IInternalProfile
    {
        /// <summary>The id of the profile played before any profile is chosen.</summary>
        public const string AutoId = "auto";

        public string id;
        public string nickname;
        /// <summary>Whether the profile service keeps this profile.</summary>
        public bool online;
        /// <summary>UTC ticks of the last change of the nickname or groups.</summary>
        public long updated;
        public List<GroupInfo> groups = new List<GroupInfo>();

        public event Action<IProfile> onInternalUpdate;

        /// <summary>The "auto" profile.</summary>
        public Profile() : this(AutoId, string.Empty)
        {
        }

        public Profile(string id, string nickname)
        {
            this.id = id;
            this.nickname = nickname;
        }

        public string Id => id;

        public string Nickname
        {
            get => nickname;
            set
            {
                if (nickname == value) return;
                nickname = value;
                updated = DateTime.UtcNow.Ticks;
                onInternalUpdate?.Invoke(this);
            }
        }

        internal void SetGroups(IEnumerable<GroupInfo> newGroups)
        {
            groups = new List<GroupInfo>(newGroups);
            updated = DateTime.UtcNow.Ticks;
            onInternalUpdate?.Invoke(this);
        }

        public override string ToString() => "Profile " + id + " (" + nickname + ")";

        public override bool Equals(object obj) => obj is IProfile other && other.Id == Id;

        public override int GetHashCode() => Id?.GetHashCode() ?? 0;
    }
}
