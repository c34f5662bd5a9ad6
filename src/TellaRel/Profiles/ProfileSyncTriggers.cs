/*
 * Two synchronization triggers that run a profile synchronizer only while its profile is the one
 * being played. One fires on each new commit from the profile's state manager, the other each time
 * the app resumes from a pause. Both use ProfileSyncTrigger, which checks the current session and
 * runs the synchronization, catching only SynchronizationException.
 */
using System;
using Cysharp.Threading.Tasks;
using Ralvania.Profiles;
using Ralvania.Profiles.Session;
using Ralvania.Synchronization;
using TalreLin.Views.Spinners;
using UniRx;
using UnityEngine;
using StateSynchronizer = Ralvania.Profiles.Synchronization.State.ProfileStateCloudSynchronizer;

namespace TellaRel.Profiles
{
    internal static class ProfileSyncTrigger
    {
        /// <summary>Whether the synchronizer's profile is the one being played.</summary>
        public static bool IsPlaying(IProfileSessionManager sessions, ISynchronizer synchronizer)
        {
            var session = sessions.GetCurrent();
            // False when there is no session, it is not playing, or the synchronizer is not an
            // ISynchronizer<IProfile>. For example, a session playing profile 7 lets through only
            // a synchronizer whose entity id is 7.
            return session != null && session.IsPlaying() && synchronizer is ISynchronizer<IProfile> s && s.Entity.Id == session.Profile.Id;
        }

        /// <summary>Synchronizes; a failure shows in the synchronizer's state and is logged.</summary>
        public static async UniTask Run(ISynchronizer synchronizer)
        {
            try
            {
                // Exceptions of any other type propagate to the caller.
                await synchronizer.Synchronize();
            }
            catch (SynchronizationException e)
            {
                Debug.Log("Profile synchronization: " + e.Message);
            }
        }
    }

    /// <summary>
    /// Synchronizes the played profile's state each time its state manager has a new commit.
    /// </summary>
    public class ProfileSyncStorageOnStateChanged : ISynchronizationTrigger
    {
        private readonly IProfileSessionManager sessions;

        public ProfileSyncStorageOnStateChanged(IProfileSessionManager sessions)
        {
            this.sessions = sessions;
        }

        public IDisposable Register(ISynchronizer synchronizer)
        {
            // Only the state synchronizer has a state manager to watch. Any other synchronizer
            // gets an empty disposable, and disposing it does nothing.
            if (!(synchronizer is StateSynchronizer state)) return Disposable.Empty;
            return state.StateManager.Subscribe(_ =>
            {
                // The run is not awaited, so a new commit can start a run before an earlier one
                // has finished.
                if (ProfileSyncTrigger.IsPlaying(sessions, synchronizer)) ProfileSyncTrigger.Run(synchronizer).Forget();
            });
        }
    }

    /// <summary>
    /// Synchronizes the played profile when the app resumes, with the spinner shown meanwhile.
    /// </summary>
    public class ProfileSyncStorageOnResume : ISynchronizationTrigger
    {
        [Serializable]
        public class Settings
        {
            public bool showSpinner = true;
        }

        private readonly SpinnerView spinner;
        private readonly IProfileSessionManager sessions;
        private readonly Settings settings;

        public ProfileSyncStorageOnResume(SpinnerView spinner, IProfileSessionManager sessions, Settings settings)
        {
            this.spinner = spinner;
            this.sessions = sessions;
            // Null settings fall back to the defaults, which show the spinner.
            this.settings = settings ?? new Settings();
        }

        public IDisposable Register(ISynchronizer synchronizer)
        {
            // EveryApplicationPause emits true on pause and false on resume, and only resumes pass
            // the filter.
            return Observable.EveryApplicationPause().Where(paused => !paused).Subscribe(_ =>
            {
                if (ProfileSyncTrigger.IsPlaying(sessions, synchronizer)) Synchronize(synchronizer).Forget();
            });
        }

        private async UniTask Synchronize(ISynchronizer synchronizer)
        {
            // The spinner request is keyed by this trigger, so overlapping runs share one entry
            // and the first to finish removes it.
            var showSpinner = settings.showSpinner && spinner != null;
            if (showSpinner) spinner.SetVisible(true, this);
            await ProfileSyncTrigger.Run(synchronizer);
            if (showSpinner) spinner.SetVisible(false, this);
        }
    }
}
