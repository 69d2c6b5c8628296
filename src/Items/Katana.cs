/*
 * A melee weapon whose normal attack is a server-side arc attack and whose charge changes the
 * player's stats. While a charge lasts, the server slows movement. The client gives a
 * critical-chance bonus once the pull is full. A damage preprocessor, registered in Equip and
 * removed in UnEquip, scales melee hits by the current pull ratio.
 */
using Mirror;
using UnityEngine;

namespace Items
{
  public class Katana : ChargeButtonUpWeapon
  {
    private StatModifierMultiplicative _statModifierMultiplicative = null;
    private StatModifierAdditive _statCriticalPercentModifierAdditive = null;

    public override void OnAttackStart()
    {
      // The arc attack runs only where a server is active, so clients do not apply damage twice.
      if (!NetworkServer.active) return;
      PlayerAttack.ArcAttack.Attack();
    }

    public override void OnChargeAttackStart()
    {
      base.OnChargeAttackStart();
      // Drops any crit bonus left from the previous charge so that a new charge starts without it.
      Player.Stat.CriticalPercent.RemoveStatModifier(_statCriticalPercentModifierAdditive);
    }

    public override void OnChargeAttack()
    {
      base.OnChargeAttack();

      // The bonus applies only at full pull (PullRatio >= 1). It adds 20 to CriticalPercent, for
      // example 10 becomes 30.
      if (ChargeWeapon.PullRatio >= 1)
      {
        _statCriticalPercentModifierAdditive = new StatModifierAdditive(this, 20, StatOrderType.Sum);
        Player.Stat.CriticalPercent.AddStatModifier(_statCriticalPercentModifierAdditive);
      }
    }

    public override void CmdOnChargeAttackStart()
    {
      base.CmdOnChargeAttackStart();
      // Multiplying by 0.75 cuts move speed to three quarters while charging, for example 8
      // becomes 6. CmdOnChargeAttackStop removes the same instance.
      _statModifierMultiplicative = new StatModifierMultiplicative(this, 0.75f, StatOrderType.Sum);
      Player.Stat.MoveSpeed.AddStatModifier(_statModifierMultiplicative);
    }

    public override void OnChargeAttackStop()
    {
      base.OnChargeAttackStop();
    }

    public override void CmdOnChargeAttackStop()
    {
      base.CmdOnChargeAttackStop();
      Player.Stat.MoveSpeed.RemoveStatModifier(_statModifierMultiplicative);
    }

    public override void Equip()
    {
      base.Equip();
      PlayerAttack.playerAnimation.SetClipAttackMultiplier(1, 0.3f);
      Player.AttackPreProcessor.AddPreProcessor(OnPreprocess);
    }
    
    public override void UnEquip()
    {
      base.UnEquip();
      Player.AttackPreProcessor.RemovePreProcessor(OnPreprocess);
      // Removing the crit modifier here keeps a full-charge bonus from lasting after the katana is
      // put away.
      Player.Stat.CriticalPercent.RemoveStatModifier(_statCriticalPercentModifierAdditive);
    }

    private void OnPreprocess(AttackEvent attackEvent)
    {
      if (!FlagExtensionsGenerated.HasFlagNonAlloc(attackEvent.damageType, DamageType.Melee)) return;
      // Only melee damage is scaled. With PullRatio 0.5 a 40-damage hit becomes 20, and at full
      // pull it is unchanged.
      attackEvent.damage *= ChargeWeapon.PullRatio;
    }
  }
}
