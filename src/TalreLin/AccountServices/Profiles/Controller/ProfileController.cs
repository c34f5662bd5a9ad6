using System;
using Ralvania.Profiles;
using TalreLin.AccountServices.Profiles.Views;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Controller
{
    public class ProfileManagementController
    {
        [Serializable]
        public class Settings
        {
            public int capacity = 6;
        }
    }

    /// <summary>
    /// Shows the profile's new nickname on its list item whenever the profile changes.
    /// </summary>
    public class ProfileViewRefresher : IInitializable, IDisposable
    {
        private readonly IProfile profile;
        private readonly ProfileListItemView view;

        public ProfileViewRefresher(IProfile profile, [InjectOptional] ProfileListItemView view)
        {
            this.profile = profile;
            this.view = view;
        }

        public void Initialize()
        {
            if (profile is IInternalProfile internalProfile) internalProfile.onInternalUpdate += Refresh;
            Refresh(profile);
        }

        private void Refresh(IProfile updated)
        {
            if (view != null) view.Refresh(updated);
        }

        public void Dispose()
        {
            if (profile is IInternalProfile internalProfile) internalProfile.onInternalUpdate -= Refresh;
        }
    }

    /// <summary>
    /// Bound with the profile settings for the components that adjust them.
    /// </summary>
    public class ProfileSettingsPatcher
    {
    }
}
