/*
 * Persists a profile manager's state as JSON in a data storage. Initialize first merges the stored
 * profiles into the manager and restores the chosen one. It then subscribes to the changes stream,
 * and each state that stream emits overwrites the stored value. Dispose ends that subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ralvania.Profiles.Synchronization;
using UnityEngine;
using VALROVIA.Persistence;

namespace Ralvania.Profiles.Storage
{
    /// <summary>
    /// The profiles and the chosen one, as stored.
    /// </summary>
    [Serializable]
    public class ProfileManagerState
    {
        public List<Profile> profiles = new List<Profile>();
        public string current;
    }

    /// <summary>
    /// Saves the manager's profiles under storageKey at each change, and loads them back at Initialize.
    /// </summary>
    public class ProfileManagerStorer : IDisposable
    {
        public const string storageKey = "ProfileManagerState";

        private readonly string name;
        private readonly IProfileManager manager;
        private readonly IObservable<ProfileManagerState> changes;
        private readonly IDataStorage storage;
        private IDisposable subscription;

        public ProfileManagerStorer(string name, IProfileManager manager, IObservable<ProfileManagerState> changes, IDataStorage storage)
        {
            this.name = name;
            this.manager = manager;
            this.changes = changes;
            this.storage = storage;
        }

        public void Initialize()
        {
            if (storage.HasKey(storageKey))
            {
                var state = JsonUtility.FromJson<ProfileManagerState>(storage.GetString(storageKey));
                // Profiles the manager already holds, matched by id, are skipped because Add
                // throws on duplicates. Add can still throw when the manager has no room left.
                foreach (var profile in state.profiles.Where(p => !manager.Contains(p)))
                {
                    manager.Add(profile);
                }
                // If the stored current id matches no profile, the manager's existing choice is
                // left as it is.
                var current = manager.Get(state.current);
                if (current != null) manager.Current = current;
            }
            // The subscription is kept only so that Dispose can end it.
            subscription = changes.Subscribe(new Observer(Save));
        }

        private void Save(ProfileManagerState state)
        {
            storage.SetString(storageKey, JsonUtility.ToJson(state));
            // PlayerPrefs is written to disk on every save, rather than only when Unity saves it
            // on quit.
            PlayerPrefs.Save();
        }

        public void Dispose() => subscription?.Dispose();

        public override string ToString() => name;

        private sealed class Observer : IObserver<ProfileManagerState>
        {
            private readonly Action<ProfileManagerState> onNext;

            public Observer(Action<ProfileManagerState> onNext)
            {
                this.onNext = onNext;
            }

            public void OnNext(ProfileManagerState value) => onNext(value);

            /// <summary>
            /// A stream error is logged and nothing else is done.
            /// </summary>
            public void OnError(Exception error) => Debug.LogException(error);

            public void OnCompleted()
            {
            }
        }
    }
}
