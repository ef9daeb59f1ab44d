// Stand-in for Unity's engine: YieldInstruction and AsyncOperation, the handle a coroutine yields to wait for work
// finished elsewhere (an HTTP reply, a load). The coroutine runner waits while isDone is false.
using System;

namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public partial class AsyncOperation : YieldInstruction
    {
        volatile bool done;
        volatile float progressValue;

        public bool isDone => done;
        public float progress => progressValue;

        public event Action<AsyncOperation> completed;

        // Marks the work finished and raises completed; callers set their results before calling it.
        internal void Complete()
        {
            progressValue = 1f;
            done = true;
            completed?.Invoke(this);
        }
    }
}
