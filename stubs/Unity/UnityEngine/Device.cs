// Stand-in for the engine's Time, Screen, Input, Camera and KeyCode: the device's clock, screen
// and keys, set by the host and the text player.
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        private static float lastFrame;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        /// <summary>
        /// Time.time reads the running clock here, so two reads in one frame can differ; in Unity
        /// it is fixed at the start of each frame.
        /// </summary>
        public static float time => realtimeSinceStartup;
        public static float deltaTime { get; private set; }

        internal static void BeginFrame()
        {
            var now = realtimeSinceStartup;
            deltaTime = now - lastFrame;
            lastFrame = now;
        }
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5,
        Landscape = 3
    }

    public static class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
        public static float dpi { get; set; } = 420f;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.Portrait;
        public static bool autorotateToPortrait { get; set; } = true;
        public static bool autorotateToPortraitUpsideDown { get; set; } = true;
        public static bool autorotateToLandscapeLeft { get; set; } = true;
        public static bool autorotateToLandscapeRight { get; set; } = true;
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        A = 97,
        Delete = 127,
        KeypadEnter = 271,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        private static int pressedFrame = -1;

        /// <summary>The text player presses a key: it reads as down and up during the next frame.</summary>
        public static void Press(KeyCode key)
        {
            pressed.Add(key);
            pressedFrame = EngineLoop.FrameCount + 1;
        }

        internal static void EndFrame()
        {
            if (EngineLoop.FrameCount >= pressedFrame) pressed.Clear();
        }

        /// <summary>
        /// A pressed key reads as both down and up in the same frame, unlike Unity, which reports
        /// them on separate frames.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => pressed.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first live camera tagged MainCamera.</summary>
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.CompareTag("MainCamera"));
    }
}
