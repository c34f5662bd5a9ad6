/*
 * iOS browser dialog in which every member is an empty no-op.
 */
namespace VALROVIA.Backend.Browser
{
	public class IOSBrowserDialog : IBrowserDialog
	{
		public void OpenURL(string url) { }

		public void Dismiss() { }

		public void ClearBrowsingData() { }
	}
}
