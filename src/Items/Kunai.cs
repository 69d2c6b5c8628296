/*
 * Throws a projectile toward the mouse offset from the player's center. Targets closer than the
 * shot position are pushed outward so the kunai still flies forward. The target is computed on
 * every client, but only the owning client creates the bullet.
 */
using UnityEngine;

namespace Items
{
    public class Kunai : ProjectileWeapon
    {
        public override void Equip()
        {
            base.Equip();
            PlayerAttack.ShotTransformOffset = ProjectileWeaponData.ShotPos;
            PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
        }

        public override void Shot(float angle = 0)
        {
            base.Shot(0);
            var mousePos = PlayerWatching.MousePos;
            var dist = (Player.CenterPos - (Vector2)GetAngledShotPos(angle)).magnitude;
            // If the mouse is within the shot-position distance plus 0.3, the target is moved to
            // twice that distance along the mouse direction. For example, with dist 0.5 and a
            // mouse distance of 0.6 (at most 0.8), the target length becomes 1.0.
            if (mousePos.magnitude <= dist + 0.3f)
            {
                 mousePos = PlayerWatching.MousePos.normalized * dist*2;
            }

            // The spread angle rotates the target offset about the z axis before it is added to
            // the player's center.
            mousePos = Quaternion.Euler(0, 0, angle) * mousePos;
            if (Player.isOwned)
            {
                var bullet = BulletManager.Instance.CreateBullet(GetAngledShotPos(angle),
                    mousePos + Player.CenterPos,
                    BulletType, ProjectileWeaponData.BulletLifeTime,
                    ProjectileWeaponData.BulletSpeed, GetAttackEvent().Build());
                BulletCreated(bullet);
            }
        }
    }
}
