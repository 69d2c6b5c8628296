/*
 * Sword variant that rolls IsLucky with chance 30 on the server for each living target its arc
 * attack hits while equipped. On success it tells every client to summon lightning on that target.
 */
using Attacks;
using Mirror;

namespace Items
{
    public class DevilSwatter : Sword
    {
        private const float LuckyChance = 30f;

        public override void Equip()
        {
            base.Equip();
            PlayerAttack.ArcAttack.OnAttackHit += OnMeleeHit;
        }

        public override void UnEquip()
        {
            if (PlayerAttack != null)
                PlayerAttack.ArcAttack.OnAttackHit -= OnMeleeHit;
            base.UnEquip();
        }

        private void OnMeleeHit(HitInfo hitInfo)
        {
            if (!NetworkServer.active)
                return;

            if (Player is null || hitInfo.Targets is null)
                return;

            // Each target rolls independently, so one swing can strike several.
            foreach (var e in hitInfo.Targets)
            {
                if (e is LivingEntity le && Player.Stat.IsLucky(Player,LuckyChance))
                {
                    RpcSummonLightning(le);
                }
            }
        }

        [ClientRpc]
        void RpcSummonLightning(LivingEntity target)
        {
            // Rechecked on the client because the target may have died or gone before the RPC
            // arrives.
            if (Player == null || target == null || target.IsDead)
                return;

            Helpers.LightningHelper.SummonLightning(Player, target, target.CenterPos, 0);
        }
    }
}
