/*
 * Shotgun variant that may fire an extra random volley after each normal shot on the owning client
 * and knock the player backward. With chance 12 per IsLucky, it creates ShotCount bullets through
 * the bullet manager and reports each through BulletCreated. It then applies a self-knockback
 * opposite the facing direction.
 */
using LastingEffects;
using Attacks;
using CyvaVan.Util;
using UnityEngine;

namespace Items
{
    public class DevilShotGun : ShotGun
    {
        private const float LuckyChance = 12f;
        private const float ReboundForce = 3f;
        private const float ReboundDuration = 0.2f;

        public override void Shot(float angle = 0f)
        {
            base.Shot(angle);
            if (Player == null || !Player.isOwned || PlayerWatching == null)
                return;

            if (Player.Stat.IsLucky(Player, LuckyChance))
            {
                // Each extra pellet aims at a random angle within half this spread either side of
                // the look angle plus the shot offset. AttackArc 15 gives a 30-degree spread, so
                // ±15 degrees, with a target point 6 units out from the muzzle.
                float spreadAngle = Data.Stat.AttackArc * 2f;
                Vector3[] shootOffsets = new Vector3[ProjectileWeaponData.ShotCount];
                for (int i = 0; i < ProjectileWeaponData.ShotCount; i++)
                {
                    shootOffsets[i] =
                        (Quaternion.Euler(0, 0,
                             -spreadAngle / 2f + Random.Range(0f, spreadAngle) + PlayerWatching.LookAngle + angle) *
                         Vector2.right * 6f) + GetAngledShotPos(angle);
                }

                var bullets = NetworkSingleton<BulletManager>.Instance.CreateMultipleBullets(GetAngledShotPos(angle),
                    shootOffsets,
                    ProjectileWeaponData.BulletType, ProjectileWeaponData.BulletMaxDistance,
                    ProjectileWeaponData.BulletSpeed,
                    GetAttackEvent().Build(), null, true, true);

                foreach (var bullet in bullets)
                    BulletCreated(bullet);

                ApplyRebound();
            }
        }

        private void ApplyRebound()
        {
            // Negated facing direction, so the push points away from where the player looks.
            Vector2 reboundDirection = Player.Watching.direction.normalized * -1f;

            var reboundBuilder = new AttackEventBuilder()
                .SetAttacker(Player)
                .SetTarget(Player)
                .SetStrength(ReboundForce)
                .SetDirection(reboundDirection * ReboundForce)
                .SetKnockBackTime(ReboundDuration);

            Player.Move.KnockBack(reboundBuilder.Build());
        }
    }
}
