// Stand-in for the engine's main-thread SynchronizationContext: work posted to it (an awaited
// Task's continuation, an async void method's exception) runs on the main thread in the next
// frame, and an exception there is logged, not thrown.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        static readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> s_Queue = new();
        static int s_MainThread = -1;

        /// <summary>Makes the calling thread the main thread, unless it has a context of its own.</summary>
        internal static void Ensure()
        {
            if (Current != null) return;
            s_MainThread = Environment.CurrentManagedThreadId;
            SetSynchronizationContext(new UnitySynchronizationContext());
        }

        public override void Post(SendOrPostCallback d, object state) => s_Queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Environment.CurrentManagedThreadId == s_MainThread) { d(state); return; }
            using var done = new ManualResetEventSlim();
            Post(_ => { try { d(state); } finally { done.Set(); } }, null);
            done.Wait();
        }

        /// <summary>Runs the work posted before this frame.</summary>
        internal static void ExecuteTasks()
        {
            for (int n = s_Queue.Count; n > 0 && s_Queue.TryDequeue(out var work); n--)
            {
                try { work.callback(work.state); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
