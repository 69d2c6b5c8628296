/*
 * Makes the player's kick heal other injured players it hits. The kick event is hooked on the
 * command side, and a heal effect is shown on every client.
 */
using Cysharp.Threading.Tasks;
using Helpers;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class MedicKick : Trait
    {
        public float HealAmount => Data.Params[0];
        private KickTraitHelper _kickTraitHelper;

        protected override void OnCmdApply()
        {
            base.OnCmdApply();
            if (Player != null)
            {
                _kickTraitHelper = KickTraitHelper.Create(this, Player);
                _kickTraitHelper.RpcApply();
            }

            if(Player!=null)
                Player.Kick.OnKickDetectPlayer += OnKickEntity;
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            _kickTraitHelper?.Dispose();
            if(Player!=null)
                Player.Kick.OnKickDetectPlayer -= OnKickEntity;
        }

        private void OnKickEntity(AttackEvent attackEvent)
        {
            if(attackEvent.target == Player) return;
            if (attackEvent.target is Player target)
            {
                // Targets at full health are skipped, so they get no heal, activation or effect.
                if(target.Health >= target.Stat.MaxHealth.Value) return;
                // The heal is a percentage of the target's max health: MaxHealth 200 and
                // HealAmount 15 give 30.
                target.TakeHeal(new HealEvent(Player, target.Stat.MaxHealth.Value * HealAmount / 100f));
                this.TriggerActivateTraitServer();
                RpcCreateEffect(target, target.gameObject);
            }
        }

        [ClientRpc]
        private void RpcCreateEffect(Player player, GameObject followTarget)
        {
            // Spawned at the target's feet and set to follow the target.
            EffectManager.Instance.CreateEffect(PreloadedAssets.HealEffect, player.PlayerFootTransform.position, Quaternion.identity, followTarget: followTarget);
        }

    }
}
