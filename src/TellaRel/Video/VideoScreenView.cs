using UnityEngine;
using UnityEngine.Video;

namespace TellaRel.Video
{
    /// <summary>
    /// Plays a video; raises OnVideoComplete when it reaches its end.
    /// </summary>
    public class VideoScreenView : valrovia.ViewSystem.View, IVideoPlayerComponent
    {
        [SerializeField] private VideoPlayer videoPlayer;

        public event VideoPlayerEventHandler OnVideoComplete;

        public VideoPlayer VideoPlayer => videoPlayer;

        public override void Start()
        {
            base.Start();
            videoPlayer.loopPointReached += source => OnVideoComplete?.Invoke(source);
        }
    }
}
