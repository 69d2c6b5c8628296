/*
 * For a number of days, burn stacks never run out. Each client subscribes to lasting-effect
 * additions until removal, and on the server every newly added burn stack has its duration set to
 * int.MaxValue. Apply creates a cancellation source linked to the object's destroy token, and
 * removal cancels it.
 */
using InGameEvent.LivingEntity;
using LastingEffects;
using Mirror;
using System.Threading;
using UnityEngine;

namespace Stigma.Implementation
{
    public class EternalPyre : DayFloorStigma
    {
        protected override string UpgradeId => "Stigma_EternalPyre";
        protected override int DurationInDays => (int)Data.Params[0];
        private CancellationTokenSource _cancellationTokenSource;

        protected override void OnCmdApply()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        }

        protected override void OnRpcApply()
        {
            // AddTo ties the subscription to RemoveCancellationToken, so it ends when the stigma
            // is removed.
            GameEvent.Subscribe<LastingEffectAddedEvent>(OnEffectAdded).AddTo(RemoveCancellationToken);
        }

        protected override void OnCmdRemove()
        {
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
        }

        private static void OnEffectAdded(LastingEffectAddedEvent e)
        {
            // Only the server changes effect durations.
            if (!NetworkServer.active)
                return;

            if (e.LastingEffect is BurnStackEffect burnStackEffect)
                burnStackEffect.Duration = 2147483647;
        }
    }
}
