using System;

namespace TellaRel.DeepLink
{
    /// <summary>
    /// Receives deep links both at launch and while the game runs. It is disposable so it can stop
    /// listening.
    /// </summary>
    public interface IDeepLinkListener : IDisposable
    {
        /// <summary>
        /// The game launched with a deep link.
        /// This is a good time to store the url as URLs can be formatted
        /// differently on each platform.
        ///
        /// Other components should then listen to OnDeepLinkActivated and handle links
        /// there instead, acting on the url that was sent there.
        /// This will improve dependicies as not all games have
        /// to have the same launch flow.
        /// </summary>
        /// <param name="url">The url that was used to launch the game.</param>
        void OnLaunchWithDeepLink(string url);

        /// <summary>
        /// The link was clicked while the game was running.
        /// The link is within this game.
        /// </summary>
        void OnDeepLinkActivated(string url);
    }
}
