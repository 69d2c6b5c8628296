/*
 * On ranged hits by this trait's player against a living target, a luck check is rolled against
 * the configured chance. On success, a lightning strike is sent to clients at the hit position and
 * the trait is signalled as activated. One handler is attached to both the server and the client
 * damage events while the trait is applied, and detached on removal.
 */
using Mirror;
using UnityEngine;
namespace Traits
{
    public class ThunderStroke : Trait
    {
        private float Chance => Data.Params[0];

        protected override void OnCmdApply()
        {
            LivingEntityManager.OnServerDamageTaken += OnClientProcessed;
            LivingEntityManager.OnClientDamageTaken += OnClientProcessed;
        }

        private void OnClientProcessed(IDamageTaker taker, AttackEvent attackEvent)
        {
            // Only attacks made by this trait's own player count.
            if (attackEvent.attacker != Player)
                return;
            LivingEntity target = attackEvent.target as LivingEntity;
            if (target == null)
                return;
            if (!attackEvent.damageType.HasFlagNonAlloc(DamageType.Ranged))
                return;
            if (!Player.Stat.IsLucky(Player, Chance))
                return;
            RpcLightning(Player, target, attackEvent.position);
            this.TriggerActivateTrait();
        }

        [ClientRpc]
        private void RpcLightning(LivingEntity attacker, LivingEntity target, Vector2 hitPos)
        {
            Helpers.LightningHelper.SummonLightning(attacker, target, hitPos);
        }

        protected override void OnCmdRemove()
        {
            LivingEntityManager.OnServerDamageTaken -= OnClientProcessed;
            LivingEntityManager.OnClientDamageTaken -= OnClientProcessed;
        }
    }
}
