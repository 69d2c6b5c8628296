// Stand-in for UniTask's UniTask, UniTask<T>, UniTaskVoid and their async method builders: one-threaded promises.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    public enum UniTaskStatus { Pending, Succeeded, Faulted, Canceled }

    public readonly struct AsyncUnit : IEquatable<AsyncUnit>
    {
        public static readonly AsyncUnit Default = default;
        public bool Equals(AsyncUnit other) => true;
    }

    internal sealed class Promise<T>
    {
        public UniTaskStatus Status;
        public T Result;
        ExceptionDispatchInfo error;
        List<Action> continuations;
        internal Action moveNext;

        public bool TrySetResult(T result)
        {
            if (Status != UniTaskStatus.Pending) return false;
            Result = result;
            return Finish(UniTaskStatus.Succeeded);
        }

        public bool TrySetException(Exception e)
        {
            if (Status != UniTaskStatus.Pending) return false;
            error = ExceptionDispatchInfo.Capture(e);
            return Finish(e is OperationCanceledException ? UniTaskStatus.Canceled : UniTaskStatus.Faulted);
        }

        public bool TrySetCanceled(CancellationToken token = default) => TrySetException(new OperationCanceledException(token));

        bool Finish(UniTaskStatus status)
        {
            Status = status;
            var list = continuations;
            continuations = null;
            if (list != null) foreach (var c in list) c();
            return true;
        }

        public Exception Exception => error?.SourceException;

        /// <summary>
        /// A promise keeps its status and result, so the same task can be awaited and read any
        /// number of times, unlike a UniTask returned from an async method, which may be awaited
        /// only once.
        /// </summary>
        public T GetResult()
        {
            if (Status == UniTaskStatus.Pending) throw new InvalidOperationException("The UniTask has not completed yet.");
            error?.Throw();
            return Result;
        }

        public void OnCompleted(Action continuation)
        {
            if (Status != UniTaskStatus.Pending) continuation();
            else (continuations ??= new List<Action>()).Add(continuation);
        }

        public static Promise<T> FromException(Exception e) { var p = new Promise<T>(); p.TrySetException(e); return p; }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder))]
    public readonly partial struct UniTask
    {
        internal readonly Promise<AsyncUnit> promise;
        internal UniTask(Promise<AsyncUnit> promise) => this.promise = promise;

        public UniTaskStatus Status => promise?.Status ?? UniTaskStatus.Succeeded;
        public Awaiter GetAwaiter() => new Awaiter(this);

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask task;
            public Awaiter(UniTask task) => this.task = task;
            public bool IsCompleted => task.Status != UniTaskStatus.Pending;
            public void GetResult() => task.promise?.GetResult();
            public void OnCompleted(Action continuation) { if (task.promise == null) continuation(); else task.promise.OnCompleted(continuation); }
            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskMethodBuilder<>))]
    public readonly struct UniTask<T>
    {
        internal readonly Promise<T> promise;
        readonly T result;
        internal UniTask(Promise<T> promise) { this.promise = promise; result = default; }
        public UniTask(T result) { promise = null; this.result = result; }

        public UniTaskStatus Status => promise?.Status ?? UniTaskStatus.Succeeded;
        public Awaiter GetAwaiter() => new Awaiter(this);

        public static implicit operator UniTask(UniTask<T> task)
        {
            if (task.promise == null) return UniTask.CompletedTask;
            var p = new Promise<AsyncUnit>();
            var source = task.promise;
            source.OnCompleted(() =>
            {
                if (source.Status == UniTaskStatus.Succeeded) p.TrySetResult(default);
                else p.TrySetException(source.Exception);
            });
            return new UniTask(p);
        }

        public readonly struct Awaiter : ICriticalNotifyCompletion
        {
            readonly UniTask<T> task;
            public Awaiter(UniTask<T> task) => this.task = task;
            public bool IsCompleted => task.Status != UniTaskStatus.Pending;
            public T GetResult() => task.promise == null ? task.result : task.promise.GetResult();
            public void OnCompleted(Action continuation) { if (task.promise == null) continuation(); else task.promise.OnCompleted(continuation); }
            public void UnsafeOnCompleted(Action continuation) => OnCompleted(continuation);
        }
    }

    [AsyncMethodBuilder(typeof(AsyncUniTaskVoidMethodBuilder))]
    public readonly struct UniTaskVoid
    {
        public void Forget() { }
    }

    public struct AsyncUniTaskMethodBuilder
    {
        Promise<AsyncUnit> promise;

        public static AsyncUniTaskMethodBuilder Create() => default;
        public UniTask Task => promise != null ? new UniTask(promise) : UniTask.CompletedTask;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { promise?.TrySetResult(default); }
        public void SetException(Exception exception) { (promise ??= new Promise<AsyncUnit>()).TrySetException(exception); }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise<AsyncUnit>();
            if (promise.moveNext == null) { IAsyncStateMachine box = stateMachine; promise.moveNext = box.MoveNext; }
            awaiter.OnCompleted(promise.moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskMethodBuilder<T>
    {
        Promise<T> promise;
        T result;

        public static AsyncUniTaskMethodBuilder<T> Create() => default;
        public UniTask<T> Task => promise != null ? new UniTask<T>(promise) : new UniTask<T>(result);
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult(T value) { result = value; promise?.TrySetResult(value); }
        public void SetException(Exception exception) { (promise ??= new Promise<T>()).TrySetException(exception); }

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            promise ??= new Promise<T>();
            if (promise.moveNext == null) { IAsyncStateMachine box = stateMachine; promise.moveNext = box.MoveNext; }
            awaiter.OnCompleted(promise.moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    public struct AsyncUniTaskVoidMethodBuilder
    {
        Action moveNext;

        public static AsyncUniTaskVoidMethodBuilder Create() => default;
        public UniTaskVoid Task => default;
        public void Start<TStateMachine>(ref TStateMachine stateMachine) where TStateMachine : IAsyncStateMachine => stateMachine.MoveNext();
        public void SetStateMachine(IAsyncStateMachine stateMachine) { }
        public void SetResult() { }
        public void SetException(Exception exception) => UniTaskScheduler.Publish(exception);

        public void AwaitOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : INotifyCompletion where TStateMachine : IAsyncStateMachine
        {
            if (moveNext == null) { var holder = new Action[1]; moveNext = () => holder[0](); IAsyncStateMachine box = stateMachine; holder[0] = box.MoveNext; }
            awaiter.OnCompleted(moveNext);
        }

        public void AwaitUnsafeOnCompleted<TAwaiter, TStateMachine>(ref TAwaiter awaiter, ref TStateMachine stateMachine)
            where TAwaiter : ICriticalNotifyCompletion where TStateMachine : IAsyncStateMachine
            => AwaitOnCompleted(ref awaiter, ref stateMachine);
    }

    internal static class UniTaskScheduler
    {
        internal static void Publish(Exception e)
        {
            if (e is OperationCanceledException) return;
            UnityEngine.Debug.LogException(e);
        }
    }

    public class UniTaskCompletionSource
    {
        readonly Promise<AsyncUnit> promise = new Promise<AsyncUnit>();
        public UniTask Task => new UniTask(promise);
        public bool TrySetResult() => promise.TrySetResult(default);
        public bool TrySetCanceled(CancellationToken token = default) => promise.TrySetCanceled(token);
        public bool TrySetException(Exception exception) => promise.TrySetException(exception);
    }

    public class UniTaskCompletionSource<T>
    {
        readonly Promise<T> promise = new Promise<T>();
        public UniTask<T> Task => new UniTask<T>(promise);
        public bool TrySetResult(T result) => promise.TrySetResult(result);
        public bool TrySetCanceled(CancellationToken token = default) => promise.TrySetCanceled(token);
        public bool TrySetException(Exception exception) => promise.TrySetException(exception);
    }
}
