// Stand-in for the engine's UnityEngine.Application: the device's state, set by the host (the
// stand-in device): platform, data folder, launch URL, network, deep links, focus and quitting.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
        WebGLPlayer = 17
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork
    }

    public enum SystemLanguage
    {
        Afrikaans = 0,
        Arabic = 1,
        Chinese = 6,
        Danish = 8,
        Dutch = 9,
        English = 10,
        Finnish = 13,
        French = 14,
        German = 15,
        Italian = 21,
        Japanese = 22,
        Korean = 23,
        Norwegian = 25,
        Polish = 26,
        Portuguese = 28,
        Russian = 30,
        Spanish = 34,
        Swedish = 35,
        Turkish = 37,
        Ukrainian = 38,
        ChineseSimplified = 40,
        ChineseTraditional = 41,
        Unknown = 42
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>Where debug output goes; standard error unless the host sets another.</summary>
        public static TextWriter DebugOutput = Console.Error;

        /// <summary>The device's screen: what OpenURL and the text player print.</summary>
        public static TextWriter ScreenOutput = Console.Out;

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            lock (DebugOutput)
                DebugOutput.WriteLine(type + ": " + condition);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }

        public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;
        public static bool isEditor => platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.WindowsEditor || platform == RuntimePlatform.LinuxEditor;
        public static bool isFocused { get; private set; } = true;

        /// <summary>The URL the app was launched with; "" when none.</summary>
        public static string absoluteURL { get; set; } = string.Empty;
        public static NetworkReachability internetReachability { get; set; } = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "tellarel-data");
        public static string streamingAssetsPath => Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string version { get; set; } = "1.0.0";
        public static string identifier { get; set; } = "com.tellarel.app";
        public static string productName { get; set; } = "TellaRel";
        public static SystemLanguage systemLanguage { get; set; } = SystemLanguage.English;

        public static event Action<string> deepLinkActivated;
        public static event Action quitting;
        public static event Action<bool> focusChanged;

        /// <summary>
        /// The device opens the URL: printed on its screen. A page on this machine is loaded by the
        /// device's browser, which follows its redirects; one to an app's scheme comes back to the
        /// app as a deep link.
        /// </summary>
        public static void OpenURL(string url)
        {
            lock (ScreenOutput)
                ScreenOutput.WriteLine("OpenURL: " + url);
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.IsLoopback && (uri.Scheme == "http" || uri.Scheme == "https"))
                Browse(uri);
        }

        private static readonly System.Net.Http.HttpClient browser = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false });

        private static async void Browse(Uri uri)
        {
            try
            {
                for (var hops = 0; hops < 10; hops++)
                {
                    using var response = await browser.GetAsync(uri).ConfigureAwait(false);
                    var location = response.Headers.Location;
                    if ((int)response.StatusCode < 300 || (int)response.StatusCode >= 400 || location == null) return;
                    uri = location.IsAbsoluteUri ? location : new Uri(uri, location);
                    if (uri.Scheme != "http" && uri.Scheme != "https")
                    {
                        var link = uri.OriginalString;
                        EngineLoop.Post(() => ActivateDeepLink(link));
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                EngineLoop.Post(() => Debug.LogWarning("The device's browser could not load " + uri + ": " + e.Message));
            }
        }

        /// <summary>The device hands the app a deep link, on the main thread, under its context.</summary>
        public static void ActivateDeepLink(string url)
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(EngineLoop.Context);
            absoluteURL = url;
            deepLinkActivated?.Invoke(url);
        }

        /// <summary>The device pauses or resumes the app; the messages come on the main thread, under its context.</summary>
        public static void SetPaused(bool paused)
        {
            System.Threading.SynchronizationContext.SetSynchronizationContext(EngineLoop.Context);
            isFocused = !paused;
            Runtime.Broadcast("OnApplicationFocus", !paused);
            focusChanged?.Invoke(!paused);
            Runtime.Broadcast("OnApplicationPause", paused);
            Paused?.Invoke(paused);
        }

        internal static event Action<bool> Paused;

        public static bool IsQuitting { get; private set; }

        public static void Quit()
        {
            if (IsQuitting) return;
            IsQuitting = true;
            Runtime.Broadcast("OnApplicationQuit");
            quitting?.Invoke();
        }
    }
}
