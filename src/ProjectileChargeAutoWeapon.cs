/*
 * Projectile weapon that charges automatically and releases the charge when the charge-up
 * animation ends rather than on button-up. The required ChargeWeapon component handles timing.
 * This class forwards its start, stop and cancel events to overridable hooks and server commands
 * for subclasses. Unequipping cancels any charge in progress and detaches the component from the
 * player.
 */
using UnityEngine;
using Mirror;
using Items;

[RequireComponent(typeof(ChargeWeapon))]
public class ProjectileChargeAutoWeapon : ProjectileWeapon
{
    protected ChargeWeapon ChargeWeapon;

    protected override void Awake()
    {
        base.Awake();

        ChargeWeapon = GetComponent<ChargeWeapon>();
        ChargeWeapon.OnChargeAttack += OnChargeAttack;
        ChargeWeapon.OnChargeStopEvent += OnChargeAttackEnd;
        ChargeWeapon.OnChargeStartEvent += OnChargeAttackStart;
        ChargeWeapon.OnChargeCancelEvent += OnChargeCancel;
    }

    public virtual void OnChargeCancel()
    {

    }

    public override void Equip()
    {
        base.Equip();
        Player.ItemHolder.OnStartEatEvent += ChargeWeapon.Cancel;
    }

    public override void UnEquip()
    {
        base.UnEquip();
        ChargeWeapon.UnEquip();
    }

    public override void SetPlayer(Player player)
    {
        base.SetPlayer(player);

        ChargeWeapon.SetPlayer(player);
    }

    public override void CalculateAttackCount()
    {
        ChargeWeapon.OnChargeStart();
    }

    public override void OnAttackAnimationEnd()
    {
        base.OnAttackAnimationEnd();
        // Only the charge-up animation, which runs with AttackCount 1, ends the charge. Once
        // OnChargeEnd sets the count to 2, the later release animation skips this.
        if (ChargeWeapon.IsCharging && Player.Attack.AttackCount == 1f)
        {
            ChargeWeapon.OnChargeEnd();
        }
    }

    public override void OnEnterAttackAnimation()
    {
        base.OnEnterAttackAnimation();
        if (ChargeWeapon.IsCharging && Player.Attack.AttackCount == 1f)
        {
            // The clip length becomes the full-charge time, so a longer charge animation needs a
            // longer hold.
            ChargeWeapon.SetPullMaxTime(PlayerAttack.playerAnimation.GetCurAttackAniDuration());
            ChargeWeapon.OnChargeAniStart();
        }
    }

    public virtual void OnChargeAttack()
    {

    }

    public virtual void OnChargeAttackEnd()
    {
        CmdOnChargeAttackStop();
    }

    public virtual void OnChargeAttackStart()
    {
        CmdOnChargeAttackStart();
        CoolTime = 1f;
    }

    [Command(requiresAuthority = false)]
    public virtual void CmdOnChargeAttackStart()
    {

    }

    [Command(requiresAuthority = false)]
    public virtual void CmdOnChargeAttackStop()
    {

    }
    
}
