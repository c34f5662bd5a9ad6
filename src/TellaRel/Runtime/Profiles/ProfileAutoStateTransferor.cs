/*
 * Moves saved progress from placeholder profiles to a real one. It reads the states of a
 * default-constructed profile and of the profile with id default_k_family_user, preferring the
 * first. It copies that state to the given profile when the profile has no state or its CompareTo
 * against the placeholder state returns exactly 1. The placeholder states are then cleared whether
 * or not anything was copied. Profiles with id default_k_family_user or auto return before
 * anything is read.
 */
using Ralvania.Profiles;
using Ralvania.Profiles.Synchronization;
using Ralvania.Profiles.Synchronization.State;
using System;
using UnityEngine;
using Ralvania.Synchronization;
using Zenject;

namespace TellaRel.Runtime.Profiles
{
    public class ProfileAutoStateTransferor
    {
        private readonly IFactory<IProfile, IProfileStateManager> profileStateManagerFactory;

        public ProfileAutoStateTransferor(IFactory<IProfile, IProfileStateManager> profileStateManagerFactory)
        {
            this.profileStateManagerFactory = profileStateManagerFactory;
        }

        public void TryAutoStateTransfer(IProfile profile)
        {
            Debug.Log("TryAutoStateTransfer: " + profile.Id);
            if (profile.Id == "default_k_family_user" || profile.Id == "auto")
            {
                return;
            }

            var autoStateManager = profileStateManagerFactory.Create(new Profile("default_k_family_user", string.Empty));
            var defaultStateManager = profileStateManagerFactory.Create(new Profile());
            var newStateManager = profileStateManagerFactory.Create(profile);

            var defaultState = defaultStateManager.GetState();
            var autoProfileState = autoStateManager.GetState();
            // If both placeholders hold a state, the default profile's state is the one copied.
            // The auto profile's state is used only when the default profile has none.
            var autoState = defaultState ?? autoProfileState;
            var newState = newStateManager.GetState();

            // A CompareTo result of 0 or -1 keeps the profile's own state, and a null placeholder
            // state means nothing is copied.
            if (autoState != null && (newState == null || newState.CompareTo(autoState) == 1))
            {
                newStateManager.SetState(autoState);
                Debug.Log($"Progression from auto/default profile transferred to profile {profile}");
            }

            // Each placeholder is reset only if it had a state, which happens after any copy so
            // the copied state is read first.
            if (defaultState != null)
            {
                defaultStateManager.SetState(null);
            }

            if (autoProfileState != null)
            {
                autoStateManager.SetState(null);
            }
        }
    }
}
