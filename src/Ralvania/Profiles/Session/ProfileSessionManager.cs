/*
 * Keeps one session per profile id and tracks which session is playing. Start tears down the
 * current session if it belongs to a different profile, marks the requested profile's session as
 * playing, and loads the game scene. Quit and TearDown clear the playing flag, and drop the
 * current session only when it is that one. Sessions reach back through their owner to set current
 * and to read the scene name.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine.SceneManagement;

namespace Ralvania.Profiles.Session
{
    /// <summary>
    /// A profile's play of the game.
    /// </summary>
    public interface IProfileSession
    {
        IProfile Profile { get; }
        bool IsPlaying();
        /// <summary>Loads the game scene again for the same profile.</summary>
        UniTask Reload();
        /// <summary>Ends the play.</summary>
        UniTask TearDown();
    }

    public interface IProfileSessionManager
    {
        /// <summary>The session being played; null when none is.</summary>
        IProfileSession GetCurrent();
        IProfileSession GetOrCreate(IProfile profile);
        /// <summary>Plays the profile: loads the game scene for it.</summary>
        UniTask Start(IProfile profile);
        /// <summary>Ends the profile's play; gives its session.</summary>
        UniTask<IProfileSession> Quit(IProfile profile);
    }

    public class ProfileSessionManager : IProfileSessionManager
    {
        private readonly string gameScene;
        private readonly Dictionary<string, ProfileSession> sessions = new Dictionary<string, ProfileSession>();
        private ProfileSession current;

        public ProfileSessionManager(string gameScene)
        {
            this.gameScene = gameScene;
        }

        public IProfileSession GetCurrent() => current;

        public IProfileSession GetOrCreate(IProfile profile)
        {
            if (!sessions.TryGetValue(profile.Id, out var session))
            {
                // Sessions are cached by id. A later profile object with the same id gets the
                // existing session, which still holds the first profile instance.
                sessions[profile.Id] = session = new ProfileSession(this, profile);
            }
            return session;
        }

        public async UniTask Start(IProfile profile)
        {
            // Starting the profile that is already current skips the teardown and just loads the
            // scene again.
            if (current != null && current.Profile.Id != profile.Id) await current.TearDown();
            current = (ProfileSession)GetOrCreate(profile);
            current.playing = true;
            // current is set before the load is awaited, so GetCurrent returns this session while
            // the scene loads.
            await SceneManager.LoadSceneAsync(gameScene);
        }

        public async UniTask<IProfileSession> Quit(IProfile profile)
        {
            // Quit creates a session for a profile that was never started, so it never returns
            // null.
            var session = (ProfileSession)GetOrCreate(profile);
            await session.TearDown();
            return session;
        }

        private sealed class ProfileSession : IProfileSession
        {
            private readonly ProfileSessionManager owner;
            internal bool playing;

            public ProfileSession(ProfileSessionManager owner, IProfile profile)
            {
                this.owner = owner;
                Profile = profile;
            }

            public IProfile Profile { get; }

            public bool IsPlaying() => playing;

            public async UniTask Reload()
            {
                playing = true;
                owner.current = this;
                await SceneManager.LoadSceneAsync(owner.gameScene);
            }

            public UniTask TearDown()
            {
                playing = false;
                // Tearing down a session that is not current leaves the manager's current session
                // unchanged.
                if (owner.current == this) owner.current = null;
                return UniTask.CompletedTask;
            }
        }
    }
}
