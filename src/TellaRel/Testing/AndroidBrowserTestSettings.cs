/*
 * Android browser test choices; Default is -1 and the others are 0 and 1.
 */
namespace TellaRel.Testing
{
    public enum AndroidBrowserTestSettings
    {
        Default = -1,
        ExternalBrowserApp = 0,
        Fullscreen = 1
    }
}
