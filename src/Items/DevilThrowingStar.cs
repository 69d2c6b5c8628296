/*
 * Throwing-star variant that replaces the single shot with three bullets, at the base angle and 25
 * degrees either side. Each bullet aims at the mouse position rotated by its offset, and only the
 * owning client creates them.
 */
using Attacks;
using CyvaVan.Util;
using UnityEngine;

namespace Items
{
    public class DevilThrowingStar : ThrowingStar
    {
        private static readonly float[] SpreadAngles = { 0f, -25f, 25f };

        public override void Shot(float angle = 0f)
        {
            if (Player == null || PlayerWatching == null)
                return;

            foreach (var spreadAngle in SpreadAngles)
            {
                var fireAngle = angle + spreadAngle;
                var localMousePos = PlayerWatching.MousePos;
                var distanceToPlayer = (Player.CenterPos - (Vector2)GetAngledShotPos(fireAngle)).magnitude;
                // A mouse inside the muzzle distance plus 0.3 is pushed out to twice that distance
                // along the same direction. A muzzle 0.5 away and a mouse 0.6 away give a target
                // 1.0 away.
                if (localMousePos.magnitude <= distanceToPlayer + 0.3f)
                {
                    localMousePos = PlayerWatching.MousePos.normalized * distanceToPlayer * 2;
                }

                localMousePos = Quaternion.Euler(0, 0, fireAngle) * localMousePos;
                
                if (Player.isOwned)
                {
                    var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(GetAngledShotPos(fireAngle),
                        localMousePos + Player.CenterPos,
                        BulletType, ProjectileWeaponData.BulletLifeTime, ProjectileWeaponData.BulletSpeed,
                        GetAttackEvent().Build());
                    
                    BulletCreated(bullet);
                }
            }
        }
    }
}
