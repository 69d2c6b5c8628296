/*
 * Sword variant that listens for arc-attack hits while equipped. On the server it adds a burn
 * stack effect, built with the value 3 and the player as source, to each living target hit.
 */
using LastingEffects;
using Attacks;
using Mirror;

namespace Items
{
    public class DevilBone : Sword
    {
        public override void Equip()
        {
            base.Equip();
            PlayerAttack.ArcAttack.OnAttackHit += OnMeleeHit;
        }

        public override void UnEquip()
        {
            // Guarded because PlayerAttack may already be null when unequipping.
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

            foreach (var e in hitInfo.Targets)
            {
                if (e is LivingEntity le)
                {
                    le.LastingEffectHolder.Add(new BurnStackEffect(Player, 3f));
                }
            }
        }
    }   
    
}
