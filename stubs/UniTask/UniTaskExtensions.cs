// Stand-in for UniTask's extensions: Forget, cancellation, timeouts, Task conversions and GetCancellationTokenOnDestroy.
using System;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks.Triggers;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public static class UniTaskExtensions
    {
        public static void Forget(this UniTask task)
        {
            var awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() => { try { awaiter.GetResult(); } catch (Exception e) { UniTaskScheduler.Publish(e); } });
        }

        public static void Forget<T>(this UniTask<T> task)
        {
            var awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() => { try { awaiter.GetResult(); } catch (Exception e) { UniTaskScheduler.Publish(e); } });
        }

        /// <summary>
        /// Returns the task unchanged, because a task here can already be awaited repeatedly;
        /// UniTask's Preserve wraps the task so that it can be awaited more than once.
        /// </summary>
        public static UniTask Preserve(this UniTask task) => task;
        public static UniTask<T> Preserve<T>(this UniTask<T> task) => task;

        public static async UniTask<bool> SuppressCancellationThrow(this UniTask task)
        {
            try { await task; return false; }
            catch (OperationCanceledException) { return true; }
        }

        public static async UniTask<(bool IsCanceled, T Result)> SuppressCancellationThrow<T>(this UniTask<T> task)
        {
            try { return (false, await task); }
            catch (OperationCanceledException) { return (true, default); }
        }

        public static UniTask AttachExternalCancellation(this UniTask task, CancellationToken cancellationToken)
        {
            if (!cancellationToken.CanBeCanceled) return task;
            if (cancellationToken.IsCancellationRequested) return UniTask.FromCanceled(cancellationToken);
            var p = new Promise<AsyncUnit>();
            var registration = cancellationToken.Register(() => p.TrySetCanceled(cancellationToken));
            var awaiter = task.GetAwaiter();
            awaiter.OnCompleted(() =>
            {
                registration.Dispose();
                try { awaiter.GetResult(); p.TrySetResult(default); } catch (Exception e) { p.TrySetException(e); }
            });
            return new UniTask(p);
        }

        public static async UniTask Timeout(this UniTask task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            if (await TimeoutWithoutException(task, timeout, delayType, timeoutCheckTiming, taskCancellationTokenSource)) throw new TimeoutException("Exceed Timeout:" + timeout);
        }

        public static async UniTask<T> Timeout<T>(this UniTask<T> task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            if (await TimeoutWithoutException((UniTask)task, timeout, delayType, timeoutCheckTiming, taskCancellationTokenSource)) throw new TimeoutException("Exceed Timeout:" + timeout);
            return task.GetAwaiter().GetResult();
        }

        public static async UniTask<bool> TimeoutWithoutException(this UniTask task, TimeSpan timeout, DelayType delayType = DelayType.DeltaTime, PlayerLoopTiming timeoutCheckTiming = PlayerLoopTiming.Update, CancellationTokenSource taskCancellationTokenSource = null)
        {
            using var delayCts = new CancellationTokenSource();
            int winner = await UniTask.WhenAny(task, UniTask.Delay(timeout, delayType, timeoutCheckTiming, delayCts.Token).SuppressCancellationThrow());
            if (winner == 1)
            {
                taskCancellationTokenSource?.Cancel();
                return true;
            }
            delayCts.Cancel();
            return false;
        }

        public static async UniTask ContinueWith(this UniTask task, Action continuationFunction) { await task; continuationFunction(); }
        public static async UniTask ContinueWith(this UniTask task, Func<UniTask> continuationFunction) { await task; await continuationFunction(); }
        public static async UniTask ContinueWith<T>(this UniTask<T> task, Action<T> continuationFunction) => continuationFunction(await task);
        public static async UniTask ContinueWith<T>(this UniTask<T> task, Func<T, UniTask> continuationFunction) => await continuationFunction(await task);

        // The task may finish on another thread; its result is taken up on the frame loop.
        public static UniTask AsUniTask(this Task task, bool useCurrentSynchronizationContext = true)
        {
            var p = new Promise<AsyncUnit>();
            Watch(task, () => { if (task.IsCompletedSuccessfully) p.TrySetResult(default); else p.TrySetException(Error(task)); });
            return new UniTask(p);
        }

        public static UniTask<T> AsUniTask<T>(this Task<T> task, bool useCurrentSynchronizationContext = true)
        {
            var p = new Promise<T>();
            Watch(task, () => { if (task.IsCompletedSuccessfully) p.TrySetResult(task.Result); else p.TrySetException(Error(task)); });
            return new UniTask<T>(p);
        }

        public static UniTask ToUniTask(this Task task, bool useCurrentSynchronizationContext = true) => AsUniTask(task);
        public static UniTask<T> ToUniTask<T>(this Task<T> task, bool useCurrentSynchronizationContext = true) => AsUniTask(task);
        public static UniTask AsUniTask(this ValueTask task) => task.IsCompletedSuccessfully ? UniTask.CompletedTask : AsUniTask(task.AsTask());
        public static UniTask<T> AsUniTask<T>(this ValueTask<T> task) => task.IsCompletedSuccessfully ? UniTask.FromResult(task.Result) : AsUniTask(task.AsTask());

        static Exception Error(Task task) => task.IsCanceled ? new OperationCanceledException() : task.Exception?.InnerException ?? task.Exception;

        /// <summary>
        /// useCurrentSynchronizationContext is not read: a task still running is polled once per
        /// Update, so its UniTask completes at the first Update after the Task does, not through a
        /// continuation on the Task itself.
        /// </summary>
        static void Watch(Task task, Action done)
        {
            if (task.IsCompleted) { done(); return; }
            PlayerLoopHelper.AddAction(PlayerLoopTiming.Update, () => { if (!task.IsCompleted) return true; done(); return false; });
        }

        public static CancellationToken GetCancellationTokenOnDestroy(this GameObject gameObject)
        {
            if (gameObject == null) return new CancellationToken(true);
            var trigger = gameObject.GetComponent<AsyncDestroyTrigger>();
            if (trigger == null) trigger = gameObject.AddComponent<AsyncDestroyTrigger>();
            return trigger.CancellationToken;
        }

        public static CancellationToken GetCancellationTokenOnDestroy(this Component component)
            => component == null ? new CancellationToken(true) : component.gameObject.GetCancellationTokenOnDestroy();
    }
}

namespace Cysharp.Threading.Tasks.Triggers
{
    // Added to a GameObject on demand; its token is cancelled when the object is destroyed.
    [DisallowMultipleComponent]
    public sealed class AsyncDestroyTrigger : MonoBehaviour
    {
        CancellationTokenSource source;
        bool awoken, destroyed;

        // An object never awoken (inactive) gets no OnDestroy, so its destruction is watched for on the loop.
        public CancellationToken CancellationToken
        {
            get
            {
                if (source != null) return source.Token;
                source = new CancellationTokenSource();
                if (destroyed) source.Cancel();
                else if (!awoken) PlayerLoopHelper.AddAction(PlayerLoopTiming.Update, () =>
                {
                    if (this == null) { OnDestroy(); return false; }
                    return !awoken;
                });
                return source.Token;
            }
        }

        void Awake() => awoken = true;

        void OnDestroy()
        {
            destroyed = true;
            source?.Cancel();
        }
    }
}
