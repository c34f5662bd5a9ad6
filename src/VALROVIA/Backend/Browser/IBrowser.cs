using UnityEngine;

namespace VALROVIA.Backend.Browser
{
    public interface IBrowser
    {
        /// <summary>
        /// Opens the url; autoClose closes the browser when it redirects back to the app.
        /// </summary>
        void OpenURL(string url, bool autoClose, bool fullscreen);

        void Dismiss();

        void ClearBrowsingData();
    }

    /// <summary>
    /// The device's own browser: the page opens outside the app, which hears back through a deep link.
    /// </summary>
    public class ExternalBrowser : IBrowser
    {
        public void OpenURL(string url, bool autoClose, bool fullscreen)
        {
            Application.OpenURL(url);
        }

        public void Dismiss()
        {
        }

        public void ClearBrowsingData()
        {
        }
    }
}
