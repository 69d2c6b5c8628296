/*
 * Melee weapon whose charge is held while the attack button is down and released on button-up
 * through ChargeWeapon.OnChargeEnd. The required ChargeWeapon component does the timing. This
 * class routes that component's events, keeps the charge animation looping while the button is
 * held, and plays the weapon sound on a charged attack. OnLocalAttackButtonDown is empty, so the
 * press itself triggers nothing here.
 */
using UnityEngine;
using Mirror;
using Items;

[RequireComponent(typeof(ChargeWeapon))]
public class ChargeButtonUpWeapon : NetworkWeapon
{
    protected ChargeWeapon ChargeWeapon;

    protected override void Awake()
    {
        base.Awake();

        ChargeWeapon = GetComponent<ChargeWeapon>();
        ChargeWeapon.OnChargeAttack += OnChargeAttack;
        ChargeWeapon.OnChargeStopEvent += OnChargeAttackStop;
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

    public override void OnLocalAttackButtonUpEnd()
    {
        if (ChargeWeapon.IsCharging)
        {
            ChargeWeapon.OnChargeEnd();
        }
    }

    public override void OnAttackAnimationEnd()
    {
        base.OnAttackAnimationEnd();
        // If the charge-up clip ends while the button is still held, AttackCount becomes 3 and the
        // attack is retriggered. Because AttackCount is no longer 1, OnEnterAttackAnimation does
        // not reset the max pull time or raise the start event again.
        if (ChargeWeapon.IsCharging && Player.Attack.AttackCount == 1f)
        {
            PlayerAttack.playerAnimation.ResetStopAttack();
            Player.Attack.AttackCount = 3f;
            PlayerAttack.playerAnimation.AttackTrigger();
        }
    }

    public override void OnLocalAttackButtonDown()
    {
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

    public override void UnEquip()
    {
        base.UnEquip();
        ChargeWeapon.UnEquip();
    }

    public virtual void OnChargeAttack()
    {
        CmdPlaySound(Data.SoundEffect, 1f);
    }

    public virtual void OnChargeAttackStop()
    {
        
    }

    public virtual void OnChargeAttackStart()
    {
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
