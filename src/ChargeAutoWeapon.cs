/*
 * Melee weapon that charges automatically: the charge begins when the attack count is calculated
 * and is released when the charge-up animation ends, with no button-up step. The required
 * ChargeWeapon component does the timing, and its start and stop events are passed to server
 * commands that subclasses fill in. SetPlayer must run before any attack so ChargeWeapon has its
 * player.
 */
using UnityEngine;
using Mirror;
using Items;

[RequireComponent(typeof(ChargeWeapon))]
public class ChargeAutoWeapon : NetworkWeapon
{
    protected ChargeWeapon ChargeWeapon;

    protected override void Awake()
    {
        base.Awake();

        ChargeWeapon = GetComponent<ChargeWeapon>();
        ChargeWeapon.OnChargeAttack += OnChargeAttack;
        ChargeWeapon.OnChargeStopEvent += OnChargeAttackEnd;
        ChargeWeapon.OnChargeStartEvent += OnChargeAttackStart;
    }

    public override void Equip()
    {
        base.Equip();
        Player.ItemHolder.OnStartEatEvent += ChargeWeapon.Cancel;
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
        // ChargeWeapon.OnChargeStart sets AttackCount to 1, so this branch runs only for the
        // charge-up animation and releases the charge when that clip finishes.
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
