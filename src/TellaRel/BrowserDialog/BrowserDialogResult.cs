/*
 * Results of a browser dialog; the only value is ClosedByUser.
 */
namespace TellaRel.BrowserDialog
{
    public enum BrowserDialogResult
    {
        ClosedByUser
    }
}
