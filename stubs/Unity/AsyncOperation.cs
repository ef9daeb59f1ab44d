// Stand-in for Unity's engine: YieldInstruction and AsyncOperation, the handle a coroutine yields to wait for work
// finished elsewhere (an HTTP reply, a load). The coroutine runner waits while isDone is false.
namespace UnityEngine
{
    public partial class YieldInstruction
    {
    }

    public partial class AsyncOperation : YieldInstruction
    {
        volatile bool done;

        public bool isDone => done;

        // Marks the work finished; callers set their results before calling it.
        internal void Complete()
        {
            done = true;
        }
    }
}
