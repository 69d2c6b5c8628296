// Stand-in for UniTask's DOTween integration: await a tween, ToUniTask and WithCancellation with a TweenCancelBehaviour.
using System.Threading;
using DG.Tweening;

namespace Cysharp.Threading.Tasks
{
    public enum TweenCancelBehaviour
    {
        Kill, KillWithCompleteCallback, Complete, CompleteWithSequenceCallback, CancelAwait,
        KillAndCancelAwait, KillWithCompleteCallbackAndCancelAwait, CompleteAndCancelAwait, CompleteWithSequenceCallbackAndCancelAwait,
    }

    public static class DOTweenAsyncExtensions
    {
        public static UniTask.Awaiter GetAwaiter(this Tween tween) => tween.ToUniTask().GetAwaiter();

        public static UniTask WithCancellation(this Tween tween, CancellationToken cancellationToken) => tween.ToUniTask(TweenCancelBehaviour.Kill, cancellationToken);

        public static UniTask ToUniTask(this Tween tween, TweenCancelBehaviour tweenCancelBehaviour = TweenCancelBehaviour.Kill, CancellationToken cancellationToken = default)
        {
            if (!tween.IsActive() || tween.complete) return UniTask.CompletedTask;
            var p = new Promise<AsyncUnit>();
            bool canceled = false;
            CancellationTokenRegistration registration = default;
            tween.ended += _ =>
            {
                registration.Dispose();
                if (canceled) p.TrySetCanceled(cancellationToken); else p.TrySetResult(default);
            };
            if (cancellationToken.CanBeCanceled)
                registration = cancellationToken.Register(() =>
                {
                    switch (tweenCancelBehaviour)
                    {
                        case TweenCancelBehaviour.Kill: tween.Kill(); break;
                        case TweenCancelBehaviour.KillWithCompleteCallback: tween.Kill(true); break;
                        // Both complete behaviours call Complete() here, as does the default
                        // branch below; UniTask calls Complete(true) for the sequence-callback
                        // variants so that Sequence callbacks fire.
                        case TweenCancelBehaviour.Complete: case TweenCancelBehaviour.CompleteWithSequenceCallback: tween.Complete(); break;
                        case TweenCancelBehaviour.CancelAwait: canceled = true; p.TrySetCanceled(cancellationToken); break;
                        case TweenCancelBehaviour.KillAndCancelAwait: canceled = true; tween.Kill(); break;
                        case TweenCancelBehaviour.KillWithCompleteCallbackAndCancelAwait: canceled = true; tween.Kill(true); break;
                        default: canceled = true; tween.Complete(); break;
                    }
                    p.TrySetResult(default);
                });
            return new UniTask(p);
        }
    }
}
