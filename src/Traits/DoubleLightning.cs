/*
 * Gives the player a chance to land a second lightning. A first strike from this player on a
 * living target, plus a passed luck roll, makes every client summon another lightning on that
 * target 0.2 seconds later. Subscription happens on command apply and is undone on command remove.
 */
using Cysharp.Threading.Tasks;
using InGameEvent.LivingEntity;
using System;
using Helpers;
using Mirror;
using Manager;
using UnityEngine;

namespace Traits
{
    public class DoubleLightning : Trait
    {
        private float Chance => Data.Params[0];

        protected override void OnCmdApply()
        {
            GameEvent.Subscribe<LightningStrikeEvent>(OnLightningStrike);
        }

        private void OnLightningStrike(LightningStrikeEvent e)
        {
            if(e.Attacker != Player)
                return;
            
            // Only strikes with a chain count of zero qualify; later links of a chain are ignored.
            if(e.ChainCount != 0)
                return;
            
            if(e.Target.IsDead)
                return;
            
            if(Player.Stat.IsLucky(Player, Chance) == false)
                return;
            
            this.TriggerActivateTraitServer();
            SummonLightningAsync(e.Target).Forget();
        }

        [ClientRpc]
        private void RpcSummonLightning(LivingEntity target)
        {
            // The target may have died or been destroyed during the delay, so each client checks
            // it again.
            if(!Player || target == null||target.IsDead) return;
            LightningHelper.SummonLightning(Player, target, target.CenterPos, 1);
        }

        private async UniTaskVoid SummonLightningAsync(LivingEntity target)
        {
            // Uses the trait's cancellation token, so removing the trait during the delay drops
            // the pending strike.
            await UniTask.Delay(TimeSpan.FromSeconds(0.2f), cancellationToken: TraitCancellationToken);
            RpcSummonLightning(target);
        }

        protected override void OnCmdRemove()
        {
            GameEvent.Unsubscribe<LightningStrikeEvent>(OnLightningStrike);
        }
    }
}
