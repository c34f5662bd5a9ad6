/*
 * iOS browser test choices; Default is -1 and the others are 0 and 1.
 */
namespace TellaRel.Testing
{
    public enum IOSBrowserTestSettings
    {
        Default = -1,
        VisibleStatusBars = 0,
        Fullscreen = 1
    }
}
