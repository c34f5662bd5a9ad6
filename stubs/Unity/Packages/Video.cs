// Stand-in for the engine's video player: it keeps its clip's URL; nothing is shown.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        public string url { get; set; }
        public event EventHandler loopPointReached;
    }
}
