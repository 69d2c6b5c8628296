/*
 * A thrown projectile weapon that fires toward the mouse offset from the player's center, with
 * that offset held to a minimum length. Attacking sets a flag. OnUpdate checks it every frame and
 * stops the attack animation trigger once CoolTime reaches 0.92. UnEquip clears the flag so a
 * later equip does not stop the animation early.
 */
using UnityEngine;

namespace Items
{
    public class Boomerang : ProjectileWeapon
    {
        private bool _isAttacking;

        public override void Equip()
        {
            base.Equip();
            PlayerAttack.ShotTransformOffset = ProjectileWeaponData.ShotPos;
            PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
        }

        public override void OnAttackStart()
        {
            base.OnAttackStart();
            _isAttacking = true;
        }

        public override void Shot(float angle = 0)
        {
            base.Shot(0);
            if (!Player.isOwned) return;

            var dir = PlayerWatching.MousePos;
            // Short mouse offsets are stretched to length 0.3, so the target never sits almost on
            // the player. For example, (0.1, 0) becomes (0.3, 0).
            if (dir.magnitude < 0.3f)
            {
                dir = PlayerWatching.MousePos.normalized * 0.3f;
            }
            // The offset is rotated about the z axis by the spread angle before being added to the
            // player's center.
            dir = Quaternion.Euler(0, 0, angle) * dir;
            
            var bullet = BulletManager.Instance.CreateBullet(GetAngledShotPos(angle),
                dir+Player.CenterPos,
                ProjectileWeaponData.BulletType, ProjectileWeaponData.BulletLifeTime,
                ProjectileWeaponData.BulletSpeed, GetAttackEvent().Build());
            
            BulletCreated(bullet);
        }
        
        public override void OnUpdate()
        {
            base.OnUpdate();
            if (Player.isOwned == false) return;
            // Clearing the flag makes the stop trigger fire once per attack rather than every
            // frame past the threshold.
            if (_isAttacking && CoolTime >= 0.92f)
            {
                _isAttacking = false;
                PlayerAttack.playerAnimation.StopAttackTrigger();
            }
        }

        public override void UnEquip()
        {
            base.UnEquip();
            _isAttacking = false;
        }

        public override void OnAttackAnimationWaitEnd()
        {
            Player.Attack.AttackCount = 0;
        }
    }
}
