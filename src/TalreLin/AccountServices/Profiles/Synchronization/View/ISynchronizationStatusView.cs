/*
 * Displays a synchronization state and can be shown or hidden.
 */
using Ralvania.Synchronization;

namespace TalreLin.AccountServices.Profiles.Synchronization.View
{
    public interface ISynchronizationStatusView
    {
        SynchronizationState State { set; }
        void SetVisible(bool visible);
    }
}
