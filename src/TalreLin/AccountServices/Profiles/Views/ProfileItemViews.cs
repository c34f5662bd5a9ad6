/*
 * Unity views for profile entries: the avatar and name views set an Image sprite and a Text
 * string, and a list item shows a profile's nickname through its name view.
 * ProfileListItemView.Factory is a Zenject placeholder factory that builds a list item from an
 * IProfile. The asset and settings classes hold no fields.
 */
using System;
using Ralvania.Profiles;
using UnityEngine;
using UnityEngine.UI;
using valrovia.ViewSystem;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Views
{
    [CreateAssetMenu(fileName = "ProfileAvatarBundle", menuName = "TalreLin/Account Services/Profiles/ProfileAvatarBundle")]
    public class ProfileAvatarBundle : ScriptableObject
    {
    }

    [Serializable]
    public class ProfileImportSettings
    {
    }

    public class ProfileAvatarView : View
    {
        [SerializeField] private Image image;

        public Sprite Avatar
        {
            set => image.sprite = value;
        }
    }

    public class ProfileNameView : View
    {
        [SerializeField] private Text text;

        public string Name
        {
            set => text.text = value;
        }
    }

    /// <summary>
    /// A profile's entry in a list: its avatar and nickname.
    /// </summary>
    public class ProfileListItemView : View
    {
        [SerializeField] private ProfileNameView nameView;

        public void Refresh(IProfile profile)
        {
            nameView.Name = profile.Nickname;
        }

        public class Factory : PlaceholderFactory<IProfile, ProfileListItemView>
        {
        }
    }
}
