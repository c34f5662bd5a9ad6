/*
 * Defines the synchronization contracts: states, commits, triggers, and an exception that carries
 * a failure's state. SynchronizerBase runs one synchronization at a time, moves the state to
 * Synchronizing and then to the result or a failure state, and streams state changes to async
 * enumerators. CompositeSynchronizer runs its children in order and reports the least settled of
 * their states. SynchronizerManager maps each entity to its synchronizer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Ralvania.Synchronization
{
    public enum SynchronizationState
    {
        /// <summary>Not synchronized yet.</summary>
        Unknown,
        Synchronizing,
        Synchronized,
        /// <summary>The last synchronization failed; local data is still readable.</summary>
        Readable,
        /// <summary>The cloud refused a write over a version it no longer holds.</summary>
        Conflict,
        Faulty
    }

    /// <summary>
    /// A version of an entity's data with the metadata that orders it.
    /// </summary>
    public interface ICommit
    {
        byte[] Data { get; }
        IDictionary<string, string> Metadata { get; }
        bool Equals(ICommit other);
        /// <summary>Negative when this commit is newer than the other, positive when older, zero when the same.</summary>
        int CompareTo(ICommit other);
    }

    public interface IInitializable
    {
        void Initialize();
    }

    public interface ISynchronizer : IDisposable
    {
        SynchronizationState State { get; }

        /// <summary>The current state, then each change.</summary>
        IUniTaskAsyncEnumerable<SynchronizationState> StateStream { get; }

        event Action<SynchronizationState> StateChanged;

        UniTask Synchronize(CancellationToken cancellationToken = default);
    }

    public interface ISynchronizer<out T> : ISynchronizer
    {
        T Entity { get; }
    }

    /// <summary>
    /// Asks the synchronizers it is given to synchronize when something happens.
    /// </summary>
    public interface ISynchronizationTrigger
    {
        IDisposable Register(ISynchronizer synchronizer);
    }

    public class SynchronizationException : Exception
    {
        public SynchronizationException(SynchronizationState state, Exception innerException)
            : base(state + ": " + innerException?.Message, innerException)
        {
            State = state;
        }

        /// <summary>The state the failed synchronization reports.</summary>
        public SynchronizationState State { get; }
    }

    /// <summary>
    /// Runs one synchronization at a time for its entity and keeps its state: Synchronized after
    /// a success; after a failure the fault's Conflict or Faulty state, else Readable, with Fault
    /// holding what failed.
    /// </summary>
    public abstract class SynchronizerBase<T> : ISynchronizer<T>, IInitializable
    {
        /// <summary>
        /// Handles returned by each trigger's Register, disposed together in Dispose.
        /// </summary>
        private readonly List<IDisposable> registrations = new List<IDisposable>();
        private SynchronizationState state = SynchronizationState.Unknown;
        /// <summary>
        /// The run in progress, or null when idle; callers of Synchronize wait on it before
        /// starting their own run.
        /// </summary>
        private UniTask? running;
        /// <summary>
        /// Incremented before each run and passed to SynchronizeState, so the first run gets 1.
        /// </summary>
        private int requestId;

        protected SynchronizerBase(T entity, IEnumerable<ISynchronizationTrigger> triggers)
        {
            Entity = entity;
            // A null trigger list is treated as empty.
            Triggers = triggers?.ToList() ?? new List<ISynchronizationTrigger>();
        }

        protected IReadOnlyList<ISynchronizationTrigger> Triggers { get; }

        /// <summary>Registers with the triggers; the synchronizer's owner calls it once the synchronizer is built.</summary>
        public virtual void Initialize()
        {
            foreach (var trigger in Triggers) registrations.Add(trigger.Register(this));
        }

        public T Entity { get; }

        public SynchronizationException Fault { get; private set; }

        public virtual SynchronizationState State => state;

        public event Action<SynchronizationState> StateChanged;

        protected void SetState(SynchronizationState value)
        {
            // Setting the same state again raises no event, so listeners see only changes.
            if (state == value) return;
            state = value;
            RaiseStateChanged(value);
        }

        protected void RaiseStateChanged(SynchronizationState value) => StateChanged?.Invoke(value);

        public IUniTaskAsyncEnumerable<SynchronizationState> StateStream => new StateEnumerable(this);

        public async UniTask Synchronize(CancellationToken cancellationToken = default)
        {
            while (running.HasValue) await running.Value.SuppressCancellationThrow();
            var task = Run(cancellationToken);
            running = task;
            try
            {
                await task;
            }
            finally
            {
                // Cleared even when the run throws, so later calls are not blocked.
                running = null;
            }
        }

        private async UniTask Run(CancellationToken cancellationToken)
        {
            // The state before the run is passed to SynchronizeState and restored on cancellation.
            var from = state;
            SetState(SynchronizationState.Synchronizing);
            try
            {
                var result = await SynchronizeState(from, ++requestId, cancellationToken);
                Fault = null;
                SetState(result);
            }
            catch (OperationCanceledException)
            {
                // A cancelled or timed-out run returns to the previous state and leaves Fault as
                // it was.
                SetState(from);
                throw;
            }
            catch (SynchronizationException e)
            {
                Fault = e;
                // Only Conflict and Faulty keep their own state; any other state carried by the
                // exception shows as Readable.
                SetState(e.State == SynchronizationState.Conflict || e.State == SynchronizationState.Faulty ? e.State : SynchronizationState.Readable);
                throw;
            }
            catch (Exception e)
            {
                // Other exceptions are wrapped with the state the run started from and the wrapper
                // is thrown, so callers get a SynchronizationException here.
                Fault = new SynchronizationException(from, e);
                SetState(SynchronizationState.Readable);
                throw Fault;
            }
        }

        /// <summary>Synchronizes from the given state; gives the state reached.</summary>
        protected abstract UniTask<SynchronizationState> SynchronizeState(SynchronizationState state, int requestId, CancellationToken cancellationToken);

        public virtual void Dispose()
        {
            // Each registration is disposed once and the list is cleared, so a second Dispose does
            // nothing.
            foreach (var registration in registrations) registration.Dispose();
            registrations.Clear();
        }

        private sealed class StateEnumerable : IUniTaskAsyncEnumerable<SynchronizationState>
        {
            private readonly SynchronizerBase<T> owner;

            public StateEnumerable(SynchronizerBase<T> owner)
            {
                this.owner = owner;
            }

            public IUniTaskAsyncEnumerator<SynchronizationState> GetAsyncEnumerator(CancellationToken cancellationToken = default)
                => new StateEnumerator(owner, cancellationToken);
        }

        private sealed class StateEnumerator : IUniTaskAsyncEnumerator<SynchronizationState>
        {
            private readonly SynchronizerBase<T> owner;
            private readonly CancellationToken cancellationToken;
            private readonly Queue<SynchronizationState> pending = new Queue<SynchronizationState>();
            private UniTaskCompletionSource<bool> waiting;

            public StateEnumerator(SynchronizerBase<T> owner, CancellationToken cancellationToken)
            {
                this.owner = owner;
                this.cancellationToken = cancellationToken;
                // Seeds the queue with the current state, so the first MoveNextAsync returns at
                // once.
                pending.Enqueue(owner.State);
                owner.StateChanged += OnChanged;
                // Cancelling the token cancels any MoveNextAsync that is waiting for a change.
                cancellationToken.Register(() => waiting?.TrySetCanceled());
            }

            private void OnChanged(SynchronizationState value)
            {
                // Changes are queued, so none is lost between MoveNextAsync calls.
                pending.Enqueue(value);
                waiting?.TrySetResult(true);
            }

            public SynchronizationState Current { get; private set; }

            public async UniTask<bool> MoveNextAsync()
            {
                // MoveNextAsync never returns false, so the stream has no end; waiting stops only
                // when the token is cancelled.
                while (pending.Count == 0)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    waiting = new UniTaskCompletionSource<bool>();
                    await waiting.Task;
                }
                Current = pending.Dequeue();
                return true;
            }

            public UniTask DisposeAsync()
            {
                // Unhooks from the owner's event, so no further changes are queued.
                owner.StateChanged -= OnChanged;
                return UniTask.CompletedTask;
            }
        }
    }

    /// <summary>
    /// Synchronizes its children one after another; its state is the least settled of theirs.
    /// </summary>
    public class CompositeSynchronizer<T> : SynchronizerBase<T>
    {
        private readonly List<ISynchronizer<T>> children;

        public CompositeSynchronizer(T entity, IEnumerable<ISynchronizer<T>> synchronizers, IEnumerable<ISynchronizationTrigger> triggers) : base(entity, triggers)
        {
            children = synchronizers.ToList();
            // Any child change raises the composite's event with the recomputed combined state,
            // which may equal the previous value.
            foreach (var child in children) child.StateChanged += _ => RaiseStateChanged(State);
        }

        public override void Initialize()
        {
            // Children that implement IInitializable register their triggers before the composite
            // registers its own.
            foreach (var child in children.OfType<IInitializable>()) child.Initialize();
            base.Initialize();
        }

        public override SynchronizationState State
        {
            get
            {
                // With no children, the composite reports the state of its own runs.
                if (children.Count == 0) return base.State;
                var states = children.Select(c => c.State).ToList();
                // Checks states from worst to best: children that are Synchronized and Readable
                // give Readable, and the result is Synchronized only when every child is
                // Synchronized.
                foreach (var worst in new[] { SynchronizationState.Faulty, SynchronizationState.Conflict, SynchronizationState.Readable, SynchronizationState.Synchronizing, SynchronizationState.Unknown })
                    if (states.Contains(worst)) return worst;
                return SynchronizationState.Synchronized;
            }
        }

        protected override async UniTask<SynchronizationState> SynchronizeState(SynchronizationState state, int requestId, CancellationToken cancellationToken)
        {
            Exception failure = null;
            foreach (var child in children)
            {
                try
                {
                    // A SynchronizationException from one child does not stop the others; any
                    // other exception, such as a cancellation, ends the loop at once.
                    await child.Synchronize(cancellationToken);
                }
                catch (SynchronizationException e)
                {
                    failure ??= e;
                }
            }
            // Only the first child failure is rethrown, and Run maps its state onto the composite.
            if (failure != null) throw failure;
            return SynchronizationState.Synchronized;
        }

        public override void Dispose()
        {
            // Children are disposed before the composite's own trigger registrations.
            foreach (var child in children) child.Dispose();
            base.Dispose();
        }
    }

    /// <summary>
    /// One synchronizer per entity, made on first request.
    /// </summary>
    public abstract class SynchronizerManager<T>
    {
        protected readonly Dictionary<T, ISynchronizer<T>> map = new Dictionary<T, ISynchronizer<T>>();

        public bool Contains(T entity) => map.ContainsKey(entity);

        /// <summary>
        /// Returns the mapped synchronizer when there is one, otherwise whatever Create returns for
        /// the entity.
        /// </summary>
        public ISynchronizer<T> GetOrCreate(T entity) => map.TryGetValue(entity, out var synchronizer) ? synchronizer : Create(entity);

        public abstract ISynchronizer<T> Create(T entity);

        /// <summary>Disposes the entity's synchronizer and forgets it.</summary>
        public void Remove(T entity)
        {
            if (map.TryGetValue(entity, out var synchronizer))
            {
                // Removed from the map before disposing, so the entry is gone even if Dispose
                // throws.
                map.Remove(entity);
                synchronizer.Dispose();
            }
        }
    }
}
