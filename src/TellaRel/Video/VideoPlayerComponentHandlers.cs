/*
 * Delegates for video player events, one of which also carries an error message.
 */
using UnityEngine;
using UnityEngine.Video;


namespace TellaRel.Video
{
    public delegate void VideoPlayerEventHandler(VideoPlayer source);
    public delegate void VideoPlayerErrorEventHandler(VideoPlayer source, string message);
}
