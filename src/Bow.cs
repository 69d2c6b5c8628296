/*
 * Runs a charge-and-release bow. Each weapon trigger event on the owning client nocks one arrow
 * sprite on the left hand, and every update fans the arrows out along the aim. When the attack
 * starts, all of them fire together as a spread of bullets. The owner mirrors each new arrow to
 * other clients through CmdAddArrow and then RpcAddArrow. Charge start and stop go through server
 * commands, which add or remove a move-speed modifier and then notify the non-local copies. Equip
 * must run before the charge, shot and cancel methods, because they use the _bowRope it creates.
 */
using System;
using System.Collections.Generic;
using Data.Weapons;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class Bow : ProjectileChargeButtonUpWeapon
{
    /// <summary>
    /// Static lazy prefabs, so every bow instance loads each resource only once.
    /// </summary>
    private static LazyResource<BowRope> _ropePrefab = new("Prefab/BowRope");
    private static LazyResource<GameObject> _arrowPrefab = new("Prefab/Arrow");

    private BowRope _bowRope;
    /// <summary>
    /// Pooled arrow sprites currently nocked; their count matches CurrentAmmo on the owner, and
    /// ReleaseArrows empties it.
    /// </summary>
    private List<GameObject> _arrows = new();

    private StatModifierMultiplicative _statModifierMultiplicative;

    public override void Equip()
    {
        base.Equip();
        ChargeWeapon.IsNoNeedToFullCharge = true;
        // A freshly equipped bow holds no nocked arrows.
        CurrentAmmo = 0;
        
        // The rope is parented to the weapon sprite, so it follows the weapon.
        _bowRope = PoolManager.Get(_ropePrefab.Value, Player.WeaponHandler.WeaponSpriteRenderer.transform);
        _bowRope.gameObject.name = "BowRope";
        // Rope length is the distance between its two ends plus 0.1 of slack; for ends 1.0 apart
        // the length is 1.1.
        _bowRope.Length = Vector2.Distance(_bowRope.FirstTransform.position, _bowRope.SecondTransform.position) + 0.1f;
        PlayerAttack.playerAnimation.SetClipAttackMultiplier(1, 1f);
        PlayerAttack.playerAnimation.SetClipAttackMultiplier(2, 3f);
        PlayerAttack.playerAnimation.SetClipAttackMultiplier(3, 2f);

        // Starting to eat aborts any charge. UnEquip removes this handler, so Equip and UnEquip
        // must pair or handlers pile up.
        Player.ItemHolder.OnStartEatEvent += StopAttack;
    }

    /// <summary>
    /// Adapts the parameterless StopAttack to the eat event's handler signature.
    /// </summary>
    private void StopAttack(object sender, ItemEventArgs e)
    {
        StopAttack();
    }

    private void StopAttack()
    {
        CurrentAmmo = 0;
        Player.Attack.AttackCount = 0;
        PlayerAttack.playerAnimation.ResetStopAttack();
        PlayerAttack.playerAnimation.StopAttackTrigger();

        // Removes every stat modifier sourced from this bow, including the move-speed modifier
        // added in CmdOnChargeAttackStart.
        Player.Stat.RemoveStatModifiersFromSource(this);
        PlayerAttack.StopAttack();

        ReleaseArrows();
    }

    public override void UnEquip()
    {
        base.UnEquip();
        CurrentAmmo = 0;
        Player.ItemHolder.OnStartEatEvent -= StopAttack;
        
        PoolManager.Release(_bowRope);
        ReleaseArrows();
    }

    public override void OnChargeAttackStart()
    {
        base.OnChargeAttackStart();
        // Binding the rope's middle to the left hand shows the string as drawn until
        // OnChargeAttackEnd clears it.
        _bowRope.MiddleTransform = Player.WeaponHandler.HandLeft;
    }
    
    [Command(requiresAuthority = false)]
    public override void CmdOnChargeAttackStart()
    {
        base.CmdOnChargeAttackStart();

        // A new modifier of 0.75 sourced from this bow is made on every charge start and kept in
        // the field, so CmdOnChargeAttackStop can remove that exact instance.
        _statModifierMultiplicative = new StatModifierMultiplicative(this, 0.75f, StatOrderType.Additive);
        Player.Stat.MoveSpeed.AddStatModifier(_statModifierMultiplicative);
        
        // Remote copies bind their rope here; the owner already did so in OnChargeAttackStart.
        RpcStartCharge();
    }

    public override void OnChargeAttackEnd()
    {
        base.OnChargeAttackEnd();
        _bowRope.MiddleTransform = null;
    }

    [Command(requiresAuthority = false)]
    public override void CmdOnChargeAttackStop()
    {
        base.CmdOnChargeAttackStop();
        
        Player.Stat.MoveSpeed.RemoveStatModifier(_statModifierMultiplicative);
        
        RpcStopCharge();
    }

    /// <summary>
    /// requiresAuthority is false, so any client may relay its new arrow through the server to all
    /// clients.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdAddArrow()
    {
        RpcAddArrow();
    }

    [ClientRpc]
    private void RpcAddArrow()
    {
        // The owner already spawned this arrow in OnWeaponTriggerEvent1; skipping here keeps it
        // from getting a second one.
        if (Player.isLocalPlayer)
            return;
        
        GameObject arrow = PoolManager.Get(_arrowPrefab.Value, Player.WeaponHandler.HandLeft);
        arrow.gameObject.name = "Arrow";
        _arrows.Add(arrow.gameObject);
        SetArrowsTransform();
    }

    [ClientRpc]
    private void RpcStopCharge()
    {
        if (Player.isLocalPlayer)
            return;
        
        _bowRope.MiddleTransform = null;
        ReleaseArrows();
        // Keeps the remote copy's count in step with its emptied arrow list.
        CurrentAmmo = 0;
    }

    [ClientRpc]
    private void RpcStartCharge()
    {
        if (Player.isLocalPlayer)
            return;
        
        _bowRope.MiddleTransform = Player.WeaponHandler.HandLeft;
    }

    public override void OnWeaponTriggerEvent1()
    {
        // Only the owning client nocks arrows from trigger events; the other copies receive them
        // through RpcAddArrow.
        if (Player.isLocalPlayer == false)
        {
            return;
        }

        // The cap is MaxAmmo, or 20 with infinite ammo, so an infinite bow holding 20 arrows
        // ignores further events.
        int maxAmmo = MaxAmmo;
        if (AmmoType == AmmoType.Infinite)
        {
            maxAmmo = 20;
        }
        
        if (CurrentAmmo >= maxAmmo)
        {
            return;
        }
        
        // The base handler runs only when an arrow is actually added.
        base.OnWeaponTriggerEvent1();
        GameObject arrow = PoolManager.Get(_arrowPrefab.Value, Player.WeaponHandler.HandLeft);
        arrow.gameObject.name = "Arrow";
        _arrows.Add(arrow.gameObject);
        SetArrowsTransform();
        CurrentAmmo++;
        CmdAddArrow();
    }
    
    public override void OnUpdate()
    {
        base.OnUpdate();
        // The shot transform turns with the aim, so the fan is laid out again every frame.
        SetArrowsTransform();
    }

    private const float ArrowHeight = 0.01f;
    private const float ArrowRot = 1.6f;
    
    /// <summary>
    /// Centres the stack around the hand. With 3 arrows, the y offsets are i*0.01-0.015, giving
    /// -0.015, -0.005 and 0.005. The angles are 1.6*i-2.4, giving -2.4, -0.8 and 0.8 degrees. x is
    /// fixed at 2.3.
    /// </summary>
    private void SetArrowsTransform()
    {
        for (int i = 0; i < _arrows.Count; i++)
        {
            _arrows[i].transform.localPosition = new Vector3(2.3f, ArrowHeight * i - ArrowHeight * _arrows.Count / 2f, 0);
            // The world rotation is set to the aim first, because the next line's local fan
            // rotation would otherwise be overwritten.
            _arrows[i].transform.rotation = PlayerAttack.shotTransform.rotation;
            _arrows[i].transform.localRotation *= Quaternion.Euler(0, 0, ArrowRot * i - ArrowRot * _arrows.Count / 2f);
        }
    }

    public override void OnAttackStart()
    {
        // Fires every nocked arrow without calling the base handler, then clears the count, since
        // Shot has already released the sprites.
        Shot(angle: 0f);
        CurrentAmmo = 0;
    }

    public override void Shot(float angle = 0f)
    {
        // The base is always given angle 0, whatever angle was passed in.
        base.Shot(angle: 0f);
        _bowRope.MiddleTransform = null;

        // The count is taken before ReleaseArrows empties the list, because the sound loop below
        // still needs it.
        var arrowCount = _arrows.Count;

        var directions = new Vector3[arrowCount];
        for (var i = 0; i < arrowCount; i++)
        {
            // Arrows spread over 30 degrees, starting 15 degrees left of LookAngle+angle; a single
            // arrow gets no offset. With 3 arrows the step is 10, giving -15, -5 and 5. Each entry
            // is a point 10 units along its heading, offset by the shot position. With zero arrows
            // the loop never runs.
            directions[i] = Quaternion.Euler(0, 0, i * (30f / arrowCount) - 15 * (arrowCount == 1 ? 0 : 1) + PlayerWatching.LookAngle + angle)
                                * Vector2.right * 10f + (Vector3)GetAngledShotPos(angle);
        }

        // Only the owning client creates the bullets, with the charge PullRatio and one shared
        // attack event; the bullets are then created on the other clients.
        if (Player.isOwned)
        {
            var bullets = NetworkSingleton<BulletManager>.Instance.CreateMultipleBullets(
                GetAngledShotPos(angle),
                directions,
                ProjectileWeaponData.BulletType, 
                ProjectileWeaponData.BulletMaxDistance, 
                ChargeWeapon.PullRatio, 
                GetAttackEvent().Build());

            foreach (Bullet bullet in bullets)
            {
                BulletCreated(bullet);
            }
        }
        
        ReleaseArrows();
        
        for (int i = 0; i < arrowCount; i++)
        {
            // One sound per arrow. The integer Random.Range(0, 2) returns 0 or 1, and that chooses
            // between two variants.
            CmdPlaySound(UnityEngine.Random.Range(0, 2) == 1 ? SoundEnum.BowShotCok : SoundEnum.BowShotCok2);
        }

        // A weapon with no effect prefab simply skips the effect.
        if (Data.EffectPrefab.Value == null)
        {
            return;
        }
        var effect = NetworkSingleton<EffectManager>.Instance.CreateWeaponEffect(PlayerAttack.shotTransform.position, PlayerWatching.LookAngle + angle, Data.EffectPrefab, false, 1f);
        effect.transform.localScale = PlayerAttack.transform.lossyScale;
        // A flipped transform, where lossyScale.x is -1, negates the effect's angles to mirror it.
        effect.transform.eulerAngles *= PlayerAttack.transform.lossyScale.x;
    }

    public override void OnWeaponSpriteRenderingOrNot(bool isRendering)
    {
        base.OnWeaponSpriteRenderingOrNot(isRendering);
        // Null-conditional, because this can run before Equip has created the rope.
        _bowRope?.gameObject.SetActive(isRendering);
    }

    /// <summary>
    /// The bow never reloads; its ammo is only the arrows nocked during a charge, so reload input
    /// does nothing.
    /// </summary>
    public override bool CheckReload()
    {
        return false;
    }

    public override void OnLocalReloadClick()
    {

    }

    public override void OnChargeCancel()
    {
        base.OnChargeCancel();
        _bowRope.MiddleTransform = null;
        ReleaseArrows();
        CurrentAmmo = 0;
    }

    /// <summary>
    /// Returns each sprite to the pool, then clears the list so SetArrowsTransform and Shot see no
    /// stale arrows.
    /// </summary>
    private void ReleaseArrows()
    {
        foreach (GameObject arrow in _arrows)
        {
            PoolManager.Release(arrow);
        }
        _arrows.Clear();
    }
}
