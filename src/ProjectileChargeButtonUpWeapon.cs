/*
 * Projectile weapon whose charge is held while the attack button is down and released on
 * button-up. The required ChargeWeapon component times the charge. This class forwards its events
 * to overridable hooks and server commands, keeps the charge animation retriggering while the
 * button is held, and cancels the charge on unequip.
 */
using UnityEngine;
using Mirror;
using Items;

[RequireComponent(typeof(ChargeWeapon))]
public class ProjectileChargeButtonUpWeapon : ProjectileWeapon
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

    public override void OnLocalAttackButtonUpEnd()
    {
        // A button-up after a cancel or a release finds IsCharging false and does nothing.
        if (ChargeWeapon.IsCharging)
        {
            ChargeWeapon.OnChargeEnd();
        }
    }

    public override void OnAttackAnimationEnd()
    {
        base.OnAttackAnimationEnd();
        if (ChargeWeapon.IsCharging && Player.Attack.AttackCount == 1f)
        {
            // Holding past the charge clip sets AttackCount to 3 and retriggers the attack. Since
            // the count is no longer 1, neither this branch nor the setup in
            // OnEnterAttackAnimation runs again.
            PlayerAttack.playerAnimation.ResetStopAttack();
            Player.Attack.AttackCount = 3f;
            PlayerAttack.playerAnimation.AttackTrigger();
        }
    }

    public override void OnEnterAttackAnimation()
    {
        base.OnEnterAttackAnimation();
        if (ChargeWeapon.IsCharging && Player.Attack.AttackCount == 1f)
        {
            // The max pull time follows the current clip length before the start event fires.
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

    public virtual void OnChargeCancel()
    {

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
