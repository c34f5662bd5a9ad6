/*
 * Two Unity UI views for picking and creating game profiles. The list view rebuilds one button per
 * profile each time Profiles is assigned, and raises events when a profile button or the create
 * button is clicked. The creator view turns a non-blank nickname into a ProfileViewData and raises
 * it. The fixed buttons are wired in Start, after base.Start, while the profile buttons are wired
 * by the Profiles setter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TellaRel.Profiles.View
{
    /// <summary>
    /// The profiles as buttons named after their nicknames, and the button that asks for a new one.
    /// </summary>
    public class GameProfileListView : valrovia.ViewSystem.View
    {
        [SerializeField] private Transform list;
        [SerializeField] private Button createButton;

        /// <summary>
        /// Starts as an empty list, so the getter returns a list even before any assignment.
        /// </summary>
        private List<ProfileViewData> profiles = new List<ProfileViewData>();

        public event Action OnGameProfileCreationRequest;
        public event GameProfileViewEventHandler OnGameProfileClicked;

        public override void Start()
        {
            base.Start();
            createButton.onClick.AddListener(() => OnGameProfileCreationRequest?.Invoke());
        }

        /// <summary>
        /// Reads activeSelf, so the answer reflects only the button's own flag, not whether a
        /// parent is hidden.
        /// </summary>
        public bool CreationEnabled
        {
            get => createButton.gameObject.activeSelf;
            set => createButton.gameObject.SetActive(value);
        }

        public List<ProfileViewData> Profiles
        {
            get => profiles;
            set
            {
                // The list reference itself is kept, so changing the list later does not rebuild
                // the buttons; assign it again to refresh. The value must not be null, because the
                // loop below enumerates it.
                profiles = value;
                // Every child except the create button is removed, since the create button may sit
                // under the same list transform.
                foreach (Transform item in list)
                {
                    if (item.GetComponent<Button>() != createButton) Destroy(item.gameObject);
                }
                foreach (var profile in profiles)
                {
                    var item = new GameObject(profile.nickname, typeof(Button));
                    item.transform.SetParent(list, false);
                    // Each profile button gets one child Text, which is the one
                    // GetComponentInChildren finds on the next line.
                    new GameObject("nickname", typeof(Text)).transform.SetParent(item.transform, false);
                    item.GetComponentInChildren<Text>().text = profile.nickname;
                    // Each button's listener raises the click event with its own profile.
                    var clicked = profile;
                    item.GetComponent<Button>().onClick.AddListener(() => OnGameProfileClicked?.Invoke(clicked));
                }
            }
        }
    }

    /// <summary>
    /// Asks for a new profile's nickname.
    /// </summary>
    public class GameProfileCreatorView : valrovia.ViewSystem.View
    {
        [SerializeField] private InputField nickname;
        [SerializeField] private Button validateButton;
        [SerializeField] private Button cancelButton;

        public event GameProfileViewEventHandler OnGameProfileValidated;
        public event Action OnGameProfileCancelled;

        public override void Start()
        {
            base.Start();
            validateButton.onClick.AddListener(() =>
            {
                // A blank or whitespace-only nickname is ignored: no event is raised and the field
                // keeps its text.
                if (string.IsNullOrWhiteSpace(nickname.text)) return;
                // Surrounding spaces are dropped, so "  Kit  " becomes "Kit".
                var profile = new ProfileViewData { nickname = nickname.text.Trim() };
                // The field is cleared before the event is raised, so handlers see an empty input
                // and the next creation starts blank.
                nickname.text = string.Empty;
                OnGameProfileValidated?.Invoke(profile);
            });
            cancelButton.onClick.AddListener(() => OnGameProfileCancelled?.Invoke());
        }
    }
}
