/*
 * Makes the owning player's kicks explode at the toe position. The owning client reacts to the
 * kick event and asks the server, through a command, to create the explosion.
 */
using DescriptionLocalization;
using Helpers;
using Mirror;
using Runtime.Player;
using UnityEngine;

namespace Traits
{
    public class ExplosiveFeet : Trait
    {
        KickTraitHelper _kickTraitHelper;

        protected override void OnRpcApply()
        {
            Player.Kick.OnKickToeEvent += OnKick;

            _kickTraitHelper = KickTraitHelper.Create(this, Player);
            _kickTraitHelper.RpcApply();
        }

        private void OnKick(Vector3 pos)
        {
            if (!Owner.isLocalPlayer)
                return;
            
            this.TriggerActivateTrait();

            CmdCreateExplosion(pos);
        }
        
        [Command]
        public void CmdCreateExplosion(Vector3 pos)
        {
            // Damage is kick damage plus base attack damage, e.g. 15 plus 20 gives 35.
            var damageAmount = Player.PlayerStat.KickDamage.Value + Player.Stat.AttackDamage.BaseValue;

            NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(Player, pos, damageAmount, 1, Player.AttackTargets, TeamType.None, default, ExplosionType.None);
        }

        protected override void OnRpcRemove()
        {
            Player.Kick.OnKickToeEvent -= OnKick;
            // Null-conditional because the helper is only set in OnRpcApply.
            _kickTraitHelper?.Dispose();
        }
    }
}
