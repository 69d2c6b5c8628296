/*
 * A machine gun variant that keeps full move speed and plays its weapon sound when attacking. Each
 * bullet it creates gets a random spread rotation, applied locally and then relayed through the
 * server to the other clients.
 */
using System;
using Mirror;
using UnityEngine;

namespace Items
{
  public class SubMachineGun : MachineGun
  {
    /// <summary>
    /// Seeded with 0, so every instance produces the same spread sequence.
    /// </summary>
    private System.Random Random { get; set; } = new System.Random(0);

    public override void OnEnterAttackAnimation()
    {
      PlayWeaponSound(SoundEnum.None, 1f);
    }

    public override void OnExitAttackAnimation()
    {
      StopAttack();
    }

    protected override void BulletCreated(Bullet bullet)
    {
      base.BulletCreated(bullet);
      // With WeaponValue 5, Next() % 10 gives 0 to 9, and subtracting 5 gives a spread of -5° to
      // 4°.
      var degree = Random.Next() % (int)(Data.Stat.WeaponValue * 2) - Data.Stat.WeaponValue;
      bullet.transform.Rotate(0, 0, degree);
      CmdRotateBullet(bullet.NetworkUuid, degree);
    }
    
    [Command]
    private void CmdRotateBullet(NetworkUuid networkUuid, float degree)
    {
      // The server clamps the angle to ±WeaponValue before relaying it.
      degree = Mathf.Clamp(degree, -Data.Stat.WeaponValue, Data.Stat.WeaponValue);
      RpcRotateBullet(networkUuid, degree);
    }

    [ClientRpc]
    private void RpcRotateBullet(NetworkUuid networkUuid, float degree)
    {
      // The owning client skips this because it already rotated the bullet in BulletCreated.
      if (networkUuid.IsOwned) return;
      NetworkSingleton<BulletManager>.Instance.GetBullet(networkUuid).transform.Rotate(0, 0, degree);
    }
  }
}
