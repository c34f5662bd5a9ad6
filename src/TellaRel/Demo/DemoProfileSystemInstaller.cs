/*
 * Adapts the profile installer to the demo by overriding two resolve hooks: one yields a factory
 * whose per-profile state managers listen to the shared demo game manager, the other yields the
 * synchronization triggers.
 */
using System.Collections.Generic;
using Ralvania.Profiles;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using UnityEngine;
using Zenject;

namespace TellaRel.Demo
{
    [CreateAssetMenu(fileName = "DemoProfileSystemInstaller", menuName = "Ralvania/DemoProfileSystemInstaller")]
    public class DemoProfileSystemInstaller : TellaRel.Profiles.ProfileSystemInstaller
    {
        /// <summary>
        /// Serialized on the asset and handed to the resume trigger, so its values are set in the
        /// inspector.
        /// </summary>
        [SerializeField] private TellaRel.Profiles.ProfileSyncStorageOnResume.Settings syncStorageOnResumeTriggerSettings;
        
        /// <summary>
        /// Reading this creates the persistent manager singleton if none exists yet.
        /// </summary>
        private DemoGameManager GameManager => DemoGameManager.Instance;
        
        /// <summary>
        /// Gives each profile a state manager that listens to the demo game's state changes.
        /// </summary>
        protected override IFactory<IProfile, IProfileStateManager> ResolveProfileStateManagerFactory()
        {
            // Every profile state manager built by this factory subscribes to the same manager
            // instance.
            return new DemoProfileStateManager.Factory(ResolveProfileSessionManager(), GameManager);
        }

        protected override IEnumerable<ISynchronizationTrigger> ResolveProfileStateSynchronizerTriggers()
        {
            // Sync runs both when profile state changes and when the app resumes.
            return new ISynchronizationTrigger[]
            {
                new TellaRel.Profiles.ProfileSyncStorageOnStateChanged(ResolveProfileSessionManager()),
                new TellaRel.Profiles.ProfileSyncStorageOnResume(manager.Spinner, ResolveProfileSessionManager(), syncStorageOnResumeTriggerSettings),
            };
        }
    }
}
