// Stand-in for UniTask's static factory: delays, yields and waits counted in frames of the engine's Time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public readonly partial struct UniTask
    {
        public static readonly UniTask CompletedTask = default;

        public static UniTask<T> FromResult<T>(T value) => new UniTask<T>(value);
        public static UniTask FromCanceled(CancellationToken token = default) => new UniTask(Promise<AsyncUnit>.FromException(new OperationCanceledException(token)));
        public static UniTask<T> FromCanceled<T>(CancellationToken token = default) => new UniTask<T>(Promise<T>.FromException(new OperationCanceledException(token)));

        // Runs step at the timing each frame until it returns true (or the token is cancelled).
        internal static UniTask Wait(PlayerLoopTiming timing, CancellationToken token, bool cancelImmediately, Func<bool> step)
        {
            if (token.IsCancellationRequested) return FromCanceled(token);
            var p = new Promise<AsyncUnit>();
            if (cancelImmediately && token.CanBeCanceled) token.Register(() => p.TrySetCanceled(token));
            PlayerLoopHelper.AddAction(timing, () =>
            {
                if (p.Status != UniTaskStatus.Pending) return false;
                if (token.IsCancellationRequested) { p.TrySetCanceled(token); return false; }
                try { if (!step()) return true; }
                catch (Exception e) { p.TrySetException(e); return false; }
                p.TrySetResult(default);
                return false;
            });
            return new UniTask(p);
        }

        static UniTask DelaySeconds(double seconds, DelayType type, PlayerLoopTiming timing, CancellationToken token, bool cancelImmediately)
        {
            int frame = Time.frameCount;
            double elapsed = 0;
            return Wait(timing, token, cancelImmediately, () =>
            {
                if (Time.frameCount == frame) return false;
                // Any delay type other than DeltaTime adds Time.unscaledDeltaTime here, so a
                // Realtime delay counts unscaled frame time; UniTask measures a Realtime delay
                // with a stopwatch instead.
                elapsed += type == DelayType.DeltaTime ? Time.deltaTime : Time.unscaledDeltaTime;
                return elapsed >= seconds;
            });
        }

        public static UniTask Delay(int millisecondsDelay, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => DelaySeconds(millisecondsDelay / 1000.0, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken, cancelImmediately);
        public static UniTask Delay(TimeSpan delayTimeSpan, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => DelaySeconds(delayTimeSpan.TotalSeconds, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken, cancelImmediately);
        public static UniTask Delay(int millisecondsDelay, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => DelaySeconds(millisecondsDelay / 1000.0, delayType, delayTiming, cancellationToken, cancelImmediately);
        public static UniTask Delay(TimeSpan delayTimeSpan, DelayType delayType, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => DelaySeconds(delayTimeSpan.TotalSeconds, delayType, delayTiming, cancellationToken, cancelImmediately);
        public static UniTask WaitForSeconds(float duration, bool ignoreTimeScale = false, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => DelaySeconds(duration, ignoreTimeScale ? DelayType.UnscaledDeltaTime : DelayType.DeltaTime, delayTiming, cancellationToken, cancelImmediately);
        public static UniTask WaitForSeconds(float duration, CancellationToken cancellationToken)
            => DelaySeconds(duration, DelayType.DeltaTime, PlayerLoopTiming.Update, cancellationToken, false);

        public static UniTask DelayFrame(int delayFrameCount, PlayerLoopTiming delayTiming = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
        {
            int last = Time.frameCount, frames = 0;
            return Wait(delayTiming, cancellationToken, cancelImmediately, () =>
            {
                if (Time.frameCount != last) { last = Time.frameCount; frames++; }
                return frames >= delayFrameCount;
            });
        }

        public static UniTask Yield() => Yield(PlayerLoopTiming.Update, default);
        public static UniTask Yield(PlayerLoopTiming timing) => Yield(timing, default);
        public static UniTask Yield(CancellationToken cancellationToken, bool cancelImmediately = false) => Yield(PlayerLoopTiming.Update, cancellationToken, cancelImmediately);
        public static UniTask Yield(PlayerLoopTiming timing, CancellationToken cancellationToken, bool cancelImmediately = false) => Wait(timing, cancellationToken, cancelImmediately, () => true);

        public static UniTask NextFrame(CancellationToken cancellationToken = default, bool cancelImmediately = false) => DelayFrame(1, PlayerLoopTiming.Update, cancellationToken, cancelImmediately);
        public static UniTask NextFrame(PlayerLoopTiming timing, CancellationToken cancellationToken = default, bool cancelImmediately = false) => DelayFrame(1, timing, cancellationToken, cancelImmediately);
        public static UniTask WaitForFixedUpdate(CancellationToken cancellationToken = default, bool cancelImmediately = false) => Yield(PlayerLoopTiming.LastFixedUpdate, cancellationToken, cancelImmediately);

        public static UniTask WaitUntil(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => Wait(timing, cancellationToken, cancelImmediately, predicate);
        public static UniTask WaitUntil<T>(T state, Func<T, bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => Wait(timing, cancellationToken, cancelImmediately, () => predicate(state));
        public static UniTask WaitWhile(Func<bool> predicate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default, bool cancelImmediately = false)
            => Wait(timing, cancellationToken, cancelImmediately, () => !predicate());

        public static UniTask Create(Func<UniTask> factory) => factory();
        public static UniTask<T> Create<T>(Func<UniTask<T>> factory) => factory();
        public static void Void(Func<UniTaskVoid> asyncAction) => asyncAction().Forget();
        public static void Void(Func<CancellationToken, UniTaskVoid> asyncAction, CancellationToken cancellationToken) => asyncAction(cancellationToken).Forget();
        public static void Void<T>(Func<T, UniTaskVoid> asyncAction, T state) => asyncAction(state).Forget();

        // One thread: work "on the thread pool" runs here, on the frame loop.
        public static async UniTask RunOnThreadPool(Action action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            // configureAwait is ignored and the action runs synchronously inside this call, so the
            // returned task has already finished unless the action itself awaits; UniTask would
            // queue the work to a pool thread.
            cancellationToken.ThrowIfCancellationRequested();
            action();
        }
        public static async UniTask RunOnThreadPool(Func<UniTask> action, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await action();
        }
        public static async UniTask<T> RunOnThreadPool<T>(Func<T> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return func();
        }
        public static async UniTask<T> RunOnThreadPool<T>(Func<UniTask<T>> func, bool configureAwait = true, CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return await func();
        }
        /// <summary>
        /// Returns a finished task, so code after the await goes on running on the calling thread,
        /// whereas UniTask's SwitchToThreadPool resumes it on a pool thread.
        /// </summary>
        public static UniTask SwitchToThreadPool() => CompletedTask;
        public static UniTask SwitchToMainThread(CancellationToken cancellationToken = default) => CompletedTask;

        public static UniTask WhenAll(params UniTask[] tasks) => WhenAll((IEnumerable<UniTask>)tasks);
        public static UniTask WhenAll(IEnumerable<UniTask> tasks)
        {
            var list = tasks.ToList();
            var p = new Promise<AsyncUnit>();
            int left = list.Count;
            if (left == 0) return CompletedTask;
            foreach (var t in list)
            {
                var awaiter = t.GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try { awaiter.GetResult(); } catch (Exception e) { p.TrySetException(e); }
                    if (--left == 0) p.TrySetResult(default);
                });
            }
            return new UniTask(p);
        }

        public static UniTask<T[]> WhenAll<T>(params UniTask<T>[] tasks) => WhenAll((IEnumerable<UniTask<T>>)tasks);
        public static UniTask<T[]> WhenAll<T>(IEnumerable<UniTask<T>> tasks)
        {
            var list = tasks.ToList();
            var results = new T[list.Count];
            var p = new Promise<T[]>();
            int left = list.Count;
            if (left == 0) return new UniTask<T[]>(results);
            for (int i = 0; i < list.Count; i++)
            {
                int index = i;
                var awaiter = list[i].GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try { results[index] = awaiter.GetResult(); } catch (Exception e) { p.TrySetException(e); }
                    if (--left == 0) p.TrySetResult(results);
                });
            }
            return new UniTask<T[]>(p);
        }

        public static async UniTask<(T1, T2)> WhenAll<T1, T2>(UniTask<T1> task1, UniTask<T2> task2)
        {
            await WhenAll((UniTask)task1, task2);
            return (task1.GetAwaiter().GetResult(), task2.GetAwaiter().GetResult());
        }

        public static UniTask<int> WhenAny(params UniTask[] tasks) => WhenAny((IEnumerable<UniTask>)tasks);
        public static UniTask<int> WhenAny(IEnumerable<UniTask> tasks)
        {
            var list = tasks.ToList();
            var p = new Promise<int>();
            for (int i = 0; i < list.Count; i++)
            {
                int index = i;
                var awaiter = list[i].GetAwaiter();
                awaiter.OnCompleted(() =>
                {
                    try { awaiter.GetResult(); p.TrySetResult(index); } catch (Exception e) { p.TrySetException(e); }
                });
            }
            return new UniTask<int>(p);
        }

        public static async UniTask<(int winArgumentIndex, T result)> WhenAny<T>(params UniTask<T>[] tasks)
        {
            int index = await WhenAny(tasks.Select(t => (UniTask)t));
            return (index, tasks[index].GetAwaiter().GetResult());
        }
    }
}
