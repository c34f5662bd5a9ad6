/*
 * Gives access to a Unity VideoPlayer through one read-only property.
 */
using UnityEngine.Video;

namespace TellaRel.Video
{
    public interface IVideoPlayerComponent
    {
        VideoPlayer VideoPlayer { get; }
    }
}
