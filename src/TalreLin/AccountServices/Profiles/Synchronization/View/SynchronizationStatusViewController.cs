/*
 * Mirrors a synchronizer's state stream onto a status view while the controller lives. Initialize
 * starts a loop that copies each state into the view, and Dispose cancels that loop through the
 * token source.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Cysharp.Threading.Tasks.Linq;
using Ralvania.Synchronization;
using Zenject;

namespace TalreLin.AccountServices.Profiles.Synchronization.View {
public class SynchronizationStatusViewController : global::Zenject.IInitializable, IDisposable {
    private readonly ISynchronizer synchronizer;
    private readonly ISynchronizationStatusView statusView;
    private CancellationTokenSource cancellationTokenSource;

    public SynchronizationStatusViewController(ISynchronizer synchronizer, ISynchronizationStatusView statusView) {
        this.synchronizer = synchronizer;
        this.statusView = statusView;
    }

    public void Initialize() {
        cancellationTokenSource = new CancellationTokenSource();
        // Not awaited; the loop runs in the background until the stream ends or the token is
        // cancelled.
        Synchronize(cancellationTokenSource.Token);
    }

    private async UniTask Synchronize(CancellationToken token) {
        await synchronizer.StateStream.ForEachAwaitAsync(async state => { statusView.State = state; }, token);
    }

    public void Dispose() {
        cancellationTokenSource?.Cancel();
        cancellationTokenSource?.Dispose();
    }
}
}
