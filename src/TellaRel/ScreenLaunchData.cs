/*
 * Empty base for data passed to a screen's Launch; null is also accepted.
 */
namespace TellaRel
{
    public class ScreenLaunchData
    {
        public ScreenLaunchData()
        {
        }
    }
}
