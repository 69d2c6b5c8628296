/*
 * On the server, heals a player that this trait's owner is holding as an item, for as long as the
 * hold lasts. Applying starts a heal loop at once if a player is already held, then subscribes to
 * hold and unhold events so later holds start a loop and releases stop it. All loops share one
 * cancellation source field, which is cancelled and replaced on every start. Client RPCs create
 * and release one effect instance on the held player, and removal unsubscribes, cancels the loop
 * and releases the effect.
 */
using Data;
using Mirror;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;

namespace Traits
{
    public class SavingGrasp : Trait
    {
        /// <summary>
        /// The effect prefab is resolved on first use of Value, inside the create RPC.
        /// </summary>
        private readonly LazyAddressable<UnityEngine.GameObject> _healingEffect = new("HealingFactorEffect");

        /// <summary>
        /// Cancelled and replaced whenever a loop starts, so only one heal loop runs at a time;
        /// null after an unhold or removal.
        /// </summary>
        private CancellationTokenSource _cts;
        private Effect _healingEffectInstance;

        /// <summary>
        /// Percent of max health healed per tick; Duration is the seconds waited between ticks.
        /// </summary>
        public float HealAmount => Data.Params[0];
        public float Duration => Data.Params[1];

        protected override void OnCmdApply()
        {
            if (NetworkServer.active == false) return;
            
            if (Player.ItemHolder.IsHoldingItem && 
                Player.ItemHolder.HoldingItem.TryGetComponent(out Player player))
            {
                // Cancels any running loop before the new loop starts reading _cts.
                _cts?.Cancel();
                _cts = new();
                
                this.TriggerActivateTrait(true);
                
                HealLoopAsync(player).Forget();
            }
            
            // Subscribed even when nothing is held yet, so later holds and releases are tracked
            // until OnCmdRemove unsubscribes.
            Player.ItemHolder.OnClientHoldEvent += OnHoldItem;
            Player.ItemHolder.OnClientUnHoldEvent += OnUnholdItem;
        }
        private void OnHoldItem(object sender, ItemEventArgs e)
        {
            if (e.Item == null) return;
            if (e.Item.TryGetComponent(out Player player))
            {
                _cts?.Cancel();
                _cts = new();
                
                this.TriggerActivateTrait(true);
                
                HealLoopAsync(player).Forget();
            }
        }
        private void OnUnholdItem(object sender, ItemEventArgs e)
        {
            _cts?.Cancel();
            _cts = null;
            
            RpcStopAndReleaseHealEffect();
            
            this.TriggerDeactivateTrait();
        }
        /// <summary>
        /// Each pass waits Duration seconds and then heals only a target below max health. The loop
        /// reads the _cts field on every pass, and cancelling it ends the pending delay by
        /// throwing, which ends the loop.
        /// </summary>
        private async UniTask HealLoopAsync(Player target)
        {
            RpcCreateHealEffect(target);
            
            while (_cts.IsCancellationRequested == false)
            {
                await UniTask.Delay(System.TimeSpan.FromSeconds(Duration), cancellationToken: _cts.Token);

                if (target.Health < target.Stat.MaxHealth.Value)
                {
                    // Heal is a percentage of max health: MaxHealth 200 with HealAmount 5 gives
                    // 200 * 5 / 100 = 10 per tick.
                    var healAmount = target.Stat.MaxHealth.Value * HealAmount / 100f;
                    target.TakeHeal(new HealEvent(Player, healAmount, HealEventTypes.DefaultHeal));
                }
            }
        }
        
        [ClientRpc]
        private void RpcCreateHealEffect(Player target)
        {
            // Parented to the target's Center so the effect follows the held player; the instance
            // is kept for the release RPC.
            _healingEffectInstance = NetworkSingleton<EffectManager>.Instance.CreateEffect(
                _healingEffect.Value,
                target.CenterPos,
                UnityEngine.Quaternion.identity,
                default(UnityEngine.Color),
                -1f,
                target.Center.gameObject);
        }
        
        [ClientRpc]
        private void RpcStopAndReleaseHealEffect()
        {
            // The null check makes a second release harmless, such as an unhold followed by
            // removal.
            if (_healingEffectInstance != null)
            {
                _healingEffectInstance.StopAndRelease();
                _healingEffectInstance = null;
            }
        }
        
        protected override void OnCmdRemove()
        {
            if (NetworkServer.active == false) return;
            
            Player.ItemHolder.OnClientHoldEvent -= OnHoldItem;
            Player.ItemHolder.OnClientUnHoldEvent -= OnUnholdItem;
            
            _cts?.Cancel();
            _cts = null;
            
            RpcStopAndReleaseHealEffect();
            
            this.TriggerDeactivateTrait();
        }
    }
}
