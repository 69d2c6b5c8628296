/*
 * Runs a UniTask loop that invokes a delegate once per player-loop tick at the chosen timing until
 * the token is cancelled. It is built through the static Create factory.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

namespace Helpers
{
    public struct UpdateEventHelper
    {
        public delegate void UpdateDelegate();
        public event UpdateDelegate OnUpdate;

        private UpdateEventHelper(UpdateDelegate updateDelegate, PlayerLoopTiming timing = PlayerLoopTiming.Update, CancellationToken cancellationToken = default)
        {
            OnUpdate = updateDelegate;
            UpdateLoop(timing, cancellationToken).Forget();
        }
        
        private async UniTaskVoid UpdateLoop(PlayerLoopTiming timing, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // The wait comes before the invoke, so the first call happens on the next tick
                // after creation; with the default token the loop never ends.
                await UniTask.Yield(timing, cancellationToken);
                OnUpdate?.Invoke();
            }
        }

        public static UpdateEventHelper Create(UpdateDelegate updateDelegate, PlayerLoopTiming timing = PlayerLoopTiming.Update,
            CancellationToken cancellationToken=default)
        {
            return new UpdateEventHelper(updateDelegate,timing,cancellationToken);
        }
    }
}
