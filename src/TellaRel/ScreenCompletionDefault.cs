/*
 * Empty result object a screen sends when it completes.
 */
namespace TellaRel
{
    public class ScreenCompletionDefault
    {
        public ScreenCompletionDefault()
        {
        }
    }
}
