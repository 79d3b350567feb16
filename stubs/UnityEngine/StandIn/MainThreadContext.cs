// The main-thread SynchronizationContext of the engine stand-in: posted continuations run inside the frame
// loop, as Unity's own context runs them, so game code's `await` resumes on the frame thread.
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine.StandIn
{
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state) => queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Current == this)
            {
                d(state);
                return;
            }
            using var done = new ManualResetEventSlim();
            Post(s => { try { d(s); } finally { done.Set(); } }, state);
            done.Wait();
        }

        public override SynchronizationContext CreateCopy() => this;

        // Runs what was queued before this frame's turn; what those continuations post waits for the next frame.
        internal void Drain()
        {
            int count = queue.Count;
            for (int i = 0; i < count && queue.TryDequeue(out var item); i++)
            {
                try
                {
                    item.callback(item.state);
                }
                catch (System.Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }

        internal void Clear()
        {
            while (queue.TryDequeue(out _)) { }
        }
    }
}
