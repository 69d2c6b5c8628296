/*
 * A spread-shot gun fires ShotCount pellets at random angles within the attack arc around the look
 * direction. Only the owning client creates bullets, while every client spawns the muzzle effect.
 * Reloading adds a fifth of the magazine, rounded up, and retriggers the reload animation until
 * the magazine is full.
 */
using UnityEngine;

namespace Items
{
  public class ShotGun : ProjectileWeapon
  {
    public override void Equip()
    {
      base.Equip();
      PlayerAttack.ShotTransformOffset = ProjectileWeaponData.ShotPos;
      PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
    }

    public override bool CanReload { get; } = true;

    public override void Shot(float angle = 0)
    {
      base.Shot();

      var targetPositions = new Vector3[ProjectileWeaponData.ShotCount];
      for (int i = 0; i < ProjectileWeaponData.ShotCount; i++)
      {
        // Each target lies 10 units from the muzzle at LookAngle + angle plus a random offset
        // across AttackArc. With an arc of 30 and a look angle of 0, the offsets fall between -15°
        // and 15°.
        targetPositions[i] = Quaternion.Euler(0, 0, -Data.Stat.AttackArc / 2 + UnityEngine.Random.Range(0, Data.Stat.AttackArc) + PlayerWatching.LookAngle + angle) * Vector2.right * 10 + GetAngledShotPos(angle);
      }

      if (Player.isOwned)
      {
        var bullets = NetworkSingleton<BulletManager>.Instance.CreateMultipleBullets(GetAngledShotPos(angle), targetPositions, ProjectileWeaponData.BulletType,
          ProjectileWeaponData.BulletMaxDistance, ProjectileWeaponData.BulletSpeed, GetAttackEvent().Build());

        foreach (var bullet in bullets)
        {
          BulletCreated(bullet);
        }
      }

      // A missing effect prefab only skips the visual effect. The bullets have already been
      // created by this point.
      if (Data.EffectPrefab == null)
      {
        return;
      }

      var effect = NetworkSingleton<EffectManager>.Instance.CreateWeaponEffect(GetAngledShotPos(angle), PlayerWatching.LookAngle + angle, Data.EffectPrefab);
      effect.transform.localScale = PlayerAttack.transform.lossyScale;
      effect.transform.eulerAngles *= PlayerAttack.transform.lossyScale.x;
    }

    public override void OnReload()
    {
      // A full magazine returns early, so neither the reload animation nor the reload event fires.
      if (MaxAmmo <= CurrentAmmo) return;

      // With MaxAmmo 8, each step adds ceil(1.6) = 2. From 7 rounds the Min caps the magazine at 8
      // instead of 9.
      var reloadAmount = Mathf.Ceil(MaxAmmo / 5f);

      CurrentAmmo = Mathf.Min(CurrentAmmo + (int)reloadAmount, MaxAmmo);

      // While the magazine is still short, the local player queues another reload animation. This
      // repeats until it is full.
      if (MaxAmmo > CurrentAmmo && PlayerAttack.isLocalPlayer)
        PlayerAttack.playerAnimation.ReloadTrigger();

      ExecuteOnReloadEvent();
    }
  }
}
