/*
 * Projectile weapon that fires its bullet between positions set by ChangeShotPos. Its speed and
 * damage are scaled by multipliers that default to 1 and stay in place until set again.
 */
using UnityEngine;

public class Shoe : ProjectileWeapon
{
    private Vector3 _bulletStartPos;
    private Vector3 _bulletEndPos;

    public void ChangeShotPos(Vector3 startPos , Vector3 endPos)
    {
        _bulletStartPos= startPos;
        _bulletEndPos= endPos;
    }

    private float _multiplySpeed = 1;
    public void ShotHarder(float multiplySpeed)
    {
        _multiplySpeed = multiplySpeed;
    }

    private float _multiplyDamage = 1;
    public void SetDamageMultiplier(float multiplier)
    {
        _multiplyDamage = multiplier;
    }

    public override void Shot(float angle = 0)
    {
        base.Shot(0);
        // Only the owning side spawns the bullet. Damage is scaled after the attack event is
        // built, so the multiplier applies on top of the built damage.
        if (Player.isOwned)
        {
            var bullet = BulletManager.Instance.CreateBullet(_bulletStartPos, _bulletEndPos, BulletType, ProjectileWeaponData.BulletLifeTime, ProjectileWeaponData.BulletSpeed * _multiplySpeed,GetAttackEvent().Build());
            bullet.attackEvent.damage *= _multiplyDamage;
            BulletCreated(bullet);
        }
    }
}
