/*
 * Throws a burst of ShotCount stars, 100 ms apart on the Update loop. Each star aims at the mouse
 * position as read at the moment it is thrown, so the burst follows the cursor. Only the owning
 * client plays the throw sound and creates the bullets.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Items
{
  public class ThrowingStar : ProjectileWeapon
  {
    public override void Equip()
    {
      base.Equip();
      PlayerAttack.ShotTransformOffset = ProjectileWeaponData.ShotPos;
      PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
    }

    public override void Shot(float angle = 0)
    {
      base.Shot();
      ShotForDelay(angle).Forget();
    }

    private async UniTask ShotForDelay(float angle)
    {
      for (int i = 0; i < ProjectileWeaponData.ShotCount; i++)
      {
        var mousePos = PlayerWatching.MousePos;

        var distance = (Player.CenterPos - (Vector2)GetAngledShotPos(angle)).magnitude;

        // A cursor that is nearer than the muzzle offset plus 0.3 is pushed out along its
        // direction to twice that offset. With an offset of 0.5, a mouse distance of 0.6 is at
        // most 0.8, so it becomes 1.0.
        if (mousePos.magnitude <= distance + 0.3f)
        {
          mousePos = PlayerWatching.MousePos.normalized * distance * 2;
        }


        // The extra angle rotates the aim about the player's centre. The target is this offset
        // added to CenterPos.
        mousePos = Quaternion.Euler(0, 0, angle) * mousePos;


        if (Player.isOwned)
        {
          CmdPlaySound(SoundEnum.Branch_Swing, 1);

          var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(GetAngledShotPos(angle), mousePos + Player.CenterPos, BulletType, ProjectileWeaponData.BulletLifeTime,
            ProjectileWeaponData.BulletSpeed, GetAttackEvent().Build());
          
          BulletCreated(bullet);
        }

        // The 100 ms delay is measured in scaled time (ignoreTimeScale is false), so slow-motion
        // stretches the gap between throws.
        await UniTask.Delay(100, false, PlayerLoopTiming.Update);
      }
    }
  }
}
