/*
 * Sword variant that listens for arc-attack hits while equipped and turns them into a server-side
 * explosion at a hit target. The explosion deals a third of the player's weapon damage, with the
 * value 2, against the player's attack targets and team.
 */
using LastingEffects;
using Attacks;
using HUD.Simulate;
using Mirror;

namespace Items
{
    public class DevilOhammer : Sword
    {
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
            
            if (Player is null || hitInfo.Targets is null || hitInfo.Targets.Length == 0)
                return;

            var damageAmount = Player.GetWeaponDamage();
            
            for (int index = 0; index < hitInfo.Targets.Length; index++)
            {
                if (hitInfo.Targets[index] == null) continue;
                
                // Only the last entry of Targets explodes, and only when it is non-null; with
                // targets A, B, C a single explosion is made at C.
                if(index != hitInfo.Targets.Length - 1) continue;
                
                NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(Player, hitInfo.Targets[index].CenterPos, damageAmount / 3f, 2f, Player.AttackTargets, Player.Team);
            }
        }
    }
}
