/*
 * Carousel view over a list of profile view data. Previous and next cycle the selection with
 * wraparound and play a sound, and launch raises onProfileLaunched with the selected id. Populate
 * adds or replaces entries by id, and RemoveProfile keeps the selection on a sensible entry.
 * Refresh shows or hides controls by profile count and keeps profileIndex in range, or at -1 when
 * the list is empty. ProfileViewData also carries groups compared by value.
 */
using System;
using System.Collections.Generic;
using UniRx;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using VALROVIA.Backend.UserBackend;
using valrovia.ViewSystem;

namespace TalreLin.AccountServices.Profiles.Views {
public class ProfileSelectorView : View {
    public delegate void ProfileSelectorEvent(string profileId);

    [Header("Dependencies")] [SerializeField]
    private Button launch;

    [SerializeField] private Button previous;
    [SerializeField] private Button next;
    [SerializeField] private ProfileAvatarView avatar;
    [SerializeField] private ProfileNameView name;
    [Header("Parameters")] [SerializeField] private List<ProfileViewData> profiles;
    [SerializeField] private AudioClip profileSwitchAudio;
    /// <summary>
    /// Serialized, so a starting selection can be preset. -1 means nothing is selected.
    /// </summary>
    [SerializeField] private int profileIndex = -1;
    /// <summary>
    /// Throws when nothing is selected, because the list indexer rejects -1.
    /// </summary>
    public string ProfileId => profiles[profileIndex].id;
    public IEnumerable<ProfileViewData> Profiles => profiles;

    private Vector3 cameraPosition;
    public event ProfileSelectorEvent onProfileSelected;
    public event ProfileSelectorEvent onProfileLaunched;

    public override void Start() {
        // The camera position is captured once and used for every switch sound, so later camera
        // moves don't change where clips play.
        cameraPosition = Camera.main!.transform.position;
        base.Start();

        InitializeButtons();
        Refresh();
    }

    private void InitializeButtons() {
        // AddTo ties each button subscription to this component's lifetime.
        previous.OnClickAsObservable().Subscribe(_ => OnPrevious())
            .AddTo(this);

        next.OnClickAsObservable().Subscribe(_ => OnNext())
            .AddTo(this);

        launch.OnClickAsObservable().Subscribe(_ => OnLaunch())
            .AddTo(this);
    }

    public bool ContainsProfile(string id) => GetProfileIndex(id) >= 0;

    public void Populate(IEnumerable<ProfileViewData> profiles) {
        foreach (var data in profiles) {
            if (!ContainsProfile(data.id)) {
                this.profiles.Add(data);
            } else {
                // An id that is already present replaces its entry in place, so order and
                // selection stay the same.
                this.profiles[GetProfileIndex(data.id)] = data;
            }
        }

        Refresh();
    }

    public void RemoveProfile(string id) {
        var removedIndex = GetProfileIndex(id);
        var selected = profileIndex == removedIndex;

        profiles.RemoveAll(p => p.id == id);
        // Removing the selected profile moves the selection to the first one; removing one before
        // it shifts the index so the same profile stays selected.
        if (selected && profiles.Count > 0) {
            SelectProfile(0);
        } else if (removedIndex >= 0 && removedIndex < profileIndex) {
            profileIndex--;
        }

        Refresh();
    }

    public void RemoveAllProfiles() {
        profiles.Clear();
        Refresh();
    }

    public void SelectProfile(int index) {
        if (index > profiles.Count - 1) {
            throw new ArgumentException($"Invalid profile index {index}");
        }

        // onProfileSelected fires only when a selection already existed and the index changes. The
        // first selection from -1 and reselecting the same index are both silent.
        var selected = profileIndex >= 0 && profileIndex != index;
        profileIndex = index;
        if (selected) {
            onProfileSelected?.Invoke(profiles[index].id);
        }

        Refresh();
    }

    public void SelectProfile(string id) {
        var index = GetProfileIndex(id);
        if (index == -1) throw new ArgumentException("Invalid profile identifier " + id);
        SelectProfile(index);
    }

    /// <summary>
    /// Linear search that returns the first matching position, or -1 when the id is absent.
    /// </summary>
    private int GetProfileIndex(string id) {
        var index = -1;
        var i = 0;
        foreach (var data in profiles) {
            if (data.id == id) {
                index = i;
                break;
            }

            i++;
        }

        return index;
    }

    public void Refresh() {
        var hasProfiles = profiles.Count > 0;
        var hasMultipleProfiles = profiles.Count > 1;

        next.gameObject.SetActive(hasMultipleProfiles);
        previous.gameObject.SetActive(hasMultipleProfiles);
        avatar.gameObject.SetActive(hasProfiles);
        launch.gameObject.SetActive(hasProfiles);
        name.gameObject.SetActive(hasProfiles);

        if (hasProfiles) {
            // Clamping also turns -1 into 0, so the first profile becomes selected once profiles
            // exist, without raising onProfileSelected.
            profileIndex = Mathf.Clamp(profileIndex, 0, profiles.Count - 1);

            var profile = profiles[profileIndex];
            avatar.Avatar = profile.avatar;
            name.Name = profile.name;
        }
        else {
            profileIndex = -1;
        }
    }

    private void OnNext() {
        var index = profileIndex + 1;
        // Wraps past the last profile back to 0. With three profiles, next from index 2 selects 0.
        index = index >= profiles.Count ? 0 : index;
        SelectProfile(index);
        AudioSource.PlayClipAtPoint(profileSwitchAudio, cameraPosition);
    }

    private void OnPrevious() {
        var index = profileIndex - 1;
        // Wraps before the first profile to the last. With three profiles, previous from index 0
        // selects 2.
        index = index < 0 ? profiles.Count - 1 : index;
        SelectProfile(index);
        AudioSource.PlayClipAtPoint(profileSwitchAudio, cameraPosition);
    }

    private void OnLaunch() {
        // Launching needs both a selection and at least one listener.
        if (profileIndex == -1 || onProfileLaunched == null) return;
        onProfileLaunched(ProfileId);
    }
}

[Serializable]
public struct ProfileViewData {
    public string id;
    public string name;
    public Sprite avatar;
    public bool selected;
    public bool interactable;

    [Serializable]
    public class Group : IEquatable<Group> {
        public string id;
        public string name;
        public string code;

        /// <summary>
        /// Converts backend group info by copying its id, code and name.
        /// </summary>
        public static implicit operator Group(GroupInfo groupInfo) => new Group
            {id = groupInfo.Id, code = groupInfo.Code, name = groupInfo.Name};

        /// <summary>
        /// Value equality over name, id and code. Equals(object) additionally requires the exact
        /// runtime type, and GetHashCode combines the same three fields, so equal groups hash
        /// alike.
        /// </summary>
        public bool Equals(Group other) {
            if (other is null) {
                return false;
            }

            if (ReferenceEquals(this, other)) {
                return true;
            }

            return name == other.name
                   && id == other.id
                   && code == other.code;
        }

        public override bool Equals(object obj) {
            if (obj is null) {
                return false;
            }

            if (ReferenceEquals(this, obj)) {
                return true;
            }

            if (obj.GetType() != GetType()) {
                return false;
            }

            return Equals((Group) obj);
        }

        public override int GetHashCode() => (id, name, code).GetHashCode();
    }

    public string FullName => name;

    public List<Group> groups;
}
}
