/*
 * Runs a continuous-fire gun. Each Shot plays a quiet sound, spawns a muzzle effect and, on the
 * owning client, creates a bullet. Entering the attack animation asks the server to slow movement
 * to a third. Leaving it removes the slow and stops the stored sound. After a reload the attack
 * animation restarts if the button is still held.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Items
{
  public class MachineGun : ProjectileWeapon
  {
    private SoundObject _soundObject = null;
    private bool _canCreateBulletShell = true;
    private StatModifierMultiplicative _statModifierMultiplicative = null;
    public override void OnLocalAttackButtonUpEnd()
    {
      base.OnLocalAttackButtonUpEnd();
      // Releasing the attack button ends the continuous attack instead of waiting for an animation
      // end. The empty animation-end overrides further down do nothing.
      PlayerAttack.StopAttack();
    }

    public override void CreateBulletShell()
    {
      // At most one shell is ejected per shot. The flag is set back to true at the end of Shot,
      // after the ownership check.
      if (!_canCreateBulletShell) return;
      _canCreateBulletShell = false;
      base.CreateBulletShell();
    }

    public override void Shot(float angle = 0)
    {
      base.Shot(angle);

      PlaySound(Data.SoundEffect, 0.2f);

      var effect = NetworkSingleton<EffectManager>.Instance.CreateWeaponEffect(GetAngledShotPos(angle), GetShotDir(angle).GetAngle(), Data.EffectPrefab);
      effect.transform.localScale = PlayerAttack.transform.lossyScale;
      // Multiplying by lossyScale.x flips the effect's rotation when the player is mirrored. With
      // a scale x of -1, a Z angle of 30 becomes -30.
      effect.transform.eulerAngles *= PlayerAttack.transform.lossyScale.x;

      if (!Player.isOwned) return;

      var attackEvent = GetAttackEvent().Build();

      var bullet = NetworkSingleton<BulletManager>.Instance.CreateBullet(
      GetAngledShotPos(angle),
      GetAngledShotPos(angle) + GetShotDir(angle),
      ProjectileWeaponData.BulletType,
      ProjectileWeaponData.BulletLifeTime,
      ProjectileWeaponData.BulletSpeed,
      attackEvent);

      BulletCreated(bullet);

      // Re-arms shell ejection only after the owner's bullet has been created.
      _canCreateBulletShell = true;
    }
    
    protected override void PlaySound(SoundEnum soundEnum, float volume)
    {
      if (!MonoSingleton<SoundManager>.IsExist) return;
      if (!Player) return;

      // The handle is kept so that StopAttack can cut the sound off when the attack animation
      // exits or the gun is unequipped.
      _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
      {
        SoundEnum = soundEnum,
        Position = PlayerAttack ? PlayerAttack.transform.position : (Vector3)Player.CenterPos,
        Volume = volume,
        MinDistance = 0.2f,
        MaxDistance = 6f
      });
    }

    public override void OnReloadEnd()
    {
      base.OnReloadEnd();

      // A held button resumes firing straight after a reload. AttackCount is reset before the
      // attack animation is triggered again.
      if (PlayerAttack.IsAttackButtonHeld)
      {
        Player.Attack.AttackCount = 0;
        PlayerAttack.playerAnimation.AttackTrigger();
      }
    }

    protected void StopAttack()
    {
      _soundObject?.StopSound();
    }

    [Command]
    void CmdRemoveMoveSlow()
    {
      if (_statModifierMultiplicative == null) return;
      Player.Stat.MoveSpeed.RemoveStatModifier(_statModifierMultiplicative);
      _statModifierMultiplicative = null;
    }
    
    [Command]
    void CmdApplyMoveSlow()
    {
      // Removing any earlier modifier first keeps repeated animation entries from stacking several
      // slows.
      if (_statModifierMultiplicative != null)
      {
        Player.Stat.MoveSpeed.RemoveStatModifier(_statModifierMultiplicative);
        _statModifierMultiplicative = null;
      }
      // Multiplies move speed by about one third, for example 9 becomes 3.
      _statModifierMultiplicative = new StatModifierMultiplicative(this, 0.333333334f, StatOrderType.Sum);
      Player.Stat.MoveSpeed.AddStatModifier(_statModifierMultiplicative);
    }

    public override void OnEnterAttackAnimation()
    {
      base.OnEnterAttackAnimation();
      CmdApplyMoveSlow();
    }

    public override void OnExitAttackAnimation()
    {
      base.OnExitAttackAnimation();
      CmdRemoveMoveSlow();
      StopAttack();
    }

    public override void Equip()
    {
      base.Equip();
      PlayerAttack.ShotTransformOffset = ProjectileWeaponData.ShotPos;
      PlayerAttack.shellTransform.localPosition = ProjectileWeaponData.ShellPos;
    }

    /// <summary>
    /// These overrides have no body and do not call base, so the base class's animation-end
    /// handling does not run for this gun.
    /// </summary>
    public override void OnAttackAnimationWaitEnd()
    {
    }

    public override void OnAttackAnimationEnd()
    {
    }

    public override void UnEquip()
    {
      base.UnEquip();
      StopAttack();
      if (PlayerAttack != null)
      {
        PlayerAttack.playerAnimation.ResetStopAttack();
      }
    }

    public override AttackEventBuilder GetAttackEvent()
    {
      // Adds the rank's knockback power to every attack event this gun builds. Shot uses it for
      // each bullet.
      return base.GetAttackEvent().SetKnockBackTime(RankController.RankData.KnockbackPower.Value);
    }
  }
}
