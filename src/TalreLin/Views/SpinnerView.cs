using System.Collections.Generic;
using valrovia.ViewSystem;

namespace TalreLin.Views.Spinners
{
    /// <summary>
    /// A spinner shown while any of the requesters that asked for it still wants it.
    /// </summary>
    public class SpinnerView : View
    {
        private readonly HashSet<object> requesters = new HashSet<object>();

        public void SetVisible(bool visible, object requester)
        {
            if (visible) requesters.Add(requester);
            else requesters.Remove(requester);
            SetVisible(requesters.Count > 0);
        }
    }
}

namespace TalreLin.Views
{
}
