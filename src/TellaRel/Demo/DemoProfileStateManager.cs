/*
 * Connects DemoGame's score and version to profile synchronization. Commit wraps any ICommit,
 * reads score and version back from its string metadata, and orders commits by version first and
 * score second. The Factory builds one manager per profile from its session. Each manager listens
 * to DemoGameManager.onProfileStateChanged and, while its session is playing, turns each state
 * into a Commit for its observers. GetState builds a commit from PlayerPrefs on demand. SetState
 * writes a restored commit back under the key DemoGame reads, and is refused while the session is
 * playing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Ralvania.CloudStorage;
using Ralvania.Profiles;
using Ralvania.Profiles.Session;
using Ralvania.Profiles.Synchronization.State;
using Ralvania.Synchronization;
using UnityEngine;
using Zenject;

namespace TellaRel.Demo
{
    public class DemoProfileStateManager : IProfileStateManager
    {
        public class Commit : ICommit
        {
            public const string progressionKey = "progression";
            public const string progressionVersionKey = "version";
            
            private readonly ICommit commit;

            /// <summary>
            /// Stores the state's JSON bytes with metadata "progression" set to the score and
            /// "version" set to the version. Both are written in invariant culture so
            /// GetValueFromMetadata can parse them back.
            /// </summary>
            public Commit(DemoGame.State state) : this(new Synchronization.Commit(state.GetBytes(), GetMetadata(state)))
            {}
            
            public Commit(ICommit commit)
            {
                this.commit = commit;
            }

            public byte[] Data => commit.Data;
            public IDictionary<string, string> Metadata => commit.Metadata;
            public bool Equals(ICommit other)
            {
                return commit.Equals(other);
            }

            public int Progression
            {
                get => GetValueFromMetadata(progressionKey, Metadata);
            }

            public int Version
            {
                get => GetValueFromMetadata(progressionVersionKey, Metadata);
            }

            /// <summary>
            /// Returns -1 when this commit ranks first: a higher version always wins, and with
            /// equal versions the higher progression wins. Example: this v2/p5 against v1/p40 gives
            /// -1, against v2/p9 gives 1, and equal pairs give 0. A missing key reads as -1, so
            /// such a commit ranks below one with version 0.
            /// </summary>
            public int CompareTo(ICommit other)
            {
                var commit = new Commit(other);

                if (Version == commit.Version && Progression == commit.Progression)
                {
                    return 0;
                }

                if (Version > commit.Version || (Version == commit.Version && Progression >= commit.Progression))
                {
                    return -1;
                }

                return 1;
            }

            private static IDictionary<string, string> GetMetadata(DemoGame.State state) => new Dictionary<string, string>
            {
                {
                    progressionKey,
                    state.score.ToString(CultureInfo.InvariantCulture)
                },
                {
                    progressionVersionKey,
                    state.version.ToString(CultureInfo.InvariantCulture)
                }
            };

            /// <summary>
            /// A missing key yields -1. A value present but not an integer makes int.Parse throw.
            /// </summary>
            private static int GetValueFromMetadata(string key, IDictionary<string, string> metadata)
            {
                if (!metadata.ContainsKey(key))
                {
                    return -1;
                }

                return int.Parse(metadata[key], CultureInfo.InvariantCulture);
            }
        }
        
        public class Factory : IFactory<IProfile, IProfileStateManager>
        {
            private readonly IProfileSessionManager profileSessionManager;
            private readonly DemoGameManager gameManager;
            
            public Factory(IProfileSessionManager profileSessionManager, DemoGameManager gameManager)
            {
                this.profileSessionManager = profileSessionManager;
                this.gameManager = gameManager;
            }

            public IProfileStateManager Create(IProfile profile)
            {
                return new DemoProfileStateManager(profileSessionManager.GetOrCreate(profile), gameManager);
            }
        }

        private readonly IProfileSession profileSession;
        
        private readonly DemoGameManager gameManager;
        
        private readonly List<IObserver<ICommit>> observers = new List<IObserver<ICommit>>();
        
        private DemoProfileStateManager.Commit commit;

        public DemoProfileStateManager(IProfileSession profileSession, DemoGameManager gameManager)
        {
            this.profileSession = profileSession;
            this.gameManager = gameManager;
            Initialize();
        }

        /// <summary>
        /// Called from the constructor, so another call would attach a second handler. Dispose
        /// removes one.
        /// </summary>
        public void Initialize()
        {
            gameManager.onProfileStateChanged += OnStateChanged;
        }

        public void Dispose()
        {
            gameManager.onProfileStateChanged -= OnStateChanged;
        }

        public IDisposable Subscribe(IObserver<ICommit> observer)
        {
            if (!observers.Contains(observer)) {
                observers.Add(observer);
            }
            return new Unsubscriber<ICommit>(observers, observer);
        }
        
        /// <summary>
        /// Built from PlayerPrefs on the first call, then cached until UpdateState or SetState
        /// replaces it.
        /// </summary>
        public ICommit GetState() => commit = commit ?? new Commit(GenerateStorageData());

        /// <summary>
        /// Caches a wrapped copy but hands observers the commit as received.
        /// </summary>
        public void UpdateState(ICommit commit)
        {
            this.commit = new Commit(commit);

            foreach (var observer in observers)
            {
                observer.OnNext(commit);
            }
        }

        /// <summary>
        /// A null state clears the cache and deletes the PlayerPrefs entry, so DemoGame's next load
        /// starts from State(0, 0). Otherwise the bytes are decoded and saved again as JSON under
        /// this profile's "demo/" key.
        /// </summary>
        public void SetState(ICommit state)
        {
            if (profileSession.IsPlaying())
            {
                throw new ProfileStateSynchronizationException(profileSession.Profile, "unable to restore commit during profile play session");
            }

            if (state is null)
            {
                commit = null;
                
                PlayerPrefs.DeleteKey(DemoGame.GetStorageKey(profileSession.Profile.Id));    
                
                return;
            }
            
            commit = new Commit(state);
            
            PlayerPrefs.SetString(DemoGame.GetStorageKey(profileSession.Profile.Id), JsonUtility.ToJson(DemoGame.State.FromBytes(state.Data)));
        }

        /// <summary>
        /// The profile argument is not read. Any manager whose own session is playing takes the
        /// state.
        /// </summary>
        private void OnStateChanged(IProfile profile, DemoGame.State state)
        {
            if (this.profileSession.IsPlaying())
            {
                UpdateState(new Commit(state));
            }
        }

        /// <summary>
        /// Uses the same key and default as DemoGame, so with no entry the result is score 0,
        /// version 0.
        /// </summary>
        private DemoGame.State GenerateStorageData()
        {
            var key = DemoGame.GetStorageKey(profileSession.Profile.Id);
            
            if (!PlayerPrefs.HasKey(key))
            {
                return new DemoGame.State(0, 0);
            }

            return JsonUtility.FromJson<DemoGame.State>(PlayerPrefs.GetString(key));
        }
    }
}
