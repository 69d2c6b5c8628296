/*
 * Turns each ranged hit the owning player lands on a living entity into an explosion at the hit
 * position, driven by server-side damage events.
 */
using DescriptionLocalization;
using Mirror;
using UnityEngine;

namespace Traits
{
    public class ExplosiveBullet : Trait
    {
        ProjectileWeapon _previousWeapon;

        private float Damage => Data.Params[0];
        protected override void OnRpcApply()
        {
            LivingEntityManager.OnServerDamageTaken += OnServerDamageTaken;
        }

        private void OnServerDamageTaken(IDamageTaker taker, AttackEvent attackEvent)
        {
            if(attackEvent.attacker != Player)
                return;
            // Hits on damage takers that are not living entities produce no explosion.
            if(attackEvent.target is not LivingEntity)
                return;
            if(!attackEvent.damageType.HasFlagNonAlloc(DamageType.Ranged))
                return;

            this.TriggerActivateTraitServer();
            
            // With a weapon equipped the explosion uses the weapon's damage; otherwise Params[0]
            // scales base attack damage, e.g. 0.5 times 20 gives 10.
            var damageAmount = Player.WeaponHandler.IsWeapon ? Player.GetWeaponDamage() : Damage * Player.Stat.AttackDamage.BaseValue;
            NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(Player, attackEvent.position, damageAmount, Damage, Player.AttackTargets, TeamType.None, default, ExplosionType.None);
        }
        protected override void OnRpcRemove()
        {
            LivingEntityManager.OnServerDamageTaken -= OnServerDamageTaken;
        }
    }
}
