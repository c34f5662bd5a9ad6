// Stand-in for the engine's UnityEngine.AsyncOperation: a load that completes on a later frame.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> onCompleted;

        public bool isDone { get; private set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (isDone) value(this);
                else onCompleted += value;
            }
            remove => onCompleted -= value;
        }

        internal void Complete()
        {
            if (isDone) return;
            isDone = true;
            onCompleted?.Invoke(this);
        }
    }
}
