// Stand-in for UniTask's Cysharp.Threading.Tasks.Linq: frame-loop async sequences (EveryUpdate, Interval) and ForEachAwaitAsync.
using System;
using System.Threading;

namespace Cysharp.Threading.Tasks
{
    public interface IUniTaskAsyncEnumerable<out T>
    {
        IUniTaskAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default);
    }

    public interface IUniTaskAsyncEnumerator<out T>
    {
        T Current { get; }
        UniTask<bool> MoveNextAsync();
        UniTask DisposeAsync();
    }

    public readonly struct UniTaskCancelableAsyncEnumerable<T>
    {
        readonly IUniTaskAsyncEnumerable<T> source;
        readonly CancellationToken cancellationToken;
        internal UniTaskCancelableAsyncEnumerable(IUniTaskAsyncEnumerable<T> source, CancellationToken cancellationToken) { this.source = source; this.cancellationToken = cancellationToken; }
        public IUniTaskAsyncEnumerator<T> GetAsyncEnumerator() => source.GetAsyncEnumerator(cancellationToken);
    }

    public static class UniTaskAsyncEnumerableExtensions
    {
        public static UniTaskCancelableAsyncEnumerable<T> WithCancellation<T>(this IUniTaskAsyncEnumerable<T> source, CancellationToken cancellationToken)
            => new UniTaskCancelableAsyncEnumerable<T>(source, cancellationToken);
    }
}

namespace Cysharp.Threading.Tasks.Linq
{
    public static class UniTaskAsyncEnumerable
    {
        public static IUniTaskAsyncEnumerable<AsyncUnit> EveryUpdate(PlayerLoopTiming updateTiming = PlayerLoopTiming.Update, bool cancelImmediately = false)
            => new Ticks(ct => UniTask.Yield(updateTiming, ct, cancelImmediately));

        public static IUniTaskAsyncEnumerable<AsyncUnit> Interval(TimeSpan period, PlayerLoopTiming updateTiming = PlayerLoopTiming.Update, bool ignoreTimeScale = false, bool cancelImmediately = false)
            => new Ticks(ct => UniTask.Delay(period, ignoreTimeScale, updateTiming, ct, cancelImmediately));

        public static async UniTask ForEachAwaitAsync<T>(this IUniTaskAsyncEnumerable<T> source, Func<T, UniTask> action, CancellationToken cancellationToken = default)
        {
            var e = source.GetAsyncEnumerator(cancellationToken);
            try { while (await e.MoveNextAsync()) await action(e.Current); }
            finally { await e.DisposeAsync(); }
        }

        sealed class Ticks : IUniTaskAsyncEnumerable<AsyncUnit>
        {
            readonly Func<CancellationToken, UniTask> wait;
            public Ticks(Func<CancellationToken, UniTask> wait) => this.wait = wait;
            public IUniTaskAsyncEnumerator<AsyncUnit> GetAsyncEnumerator(CancellationToken cancellationToken = default) => new Enumerator(wait, cancellationToken);

            sealed class Enumerator : IUniTaskAsyncEnumerator<AsyncUnit>
            {
                readonly Func<CancellationToken, UniTask> wait;
                readonly CancellationToken token;
                public Enumerator(Func<CancellationToken, UniTask> wait, CancellationToken token) { this.wait = wait; this.token = token; }
                public AsyncUnit Current => default;
                public async UniTask<bool> MoveNextAsync() { await wait(token); return true; }
                public UniTask DisposeAsync() => UniTask.CompletedTask;
            }
        }
    }
}
