/*
 * Two-handed hammer with a chargeable ground slam. The owner client sends the shot position to the
 * server. The server damages the nearest targets in range, scaling the damage by the charge pull
 * ratio, and flattens them. A relayed RPC draws a crack effect on every client, sized by attack
 * range. While charging, the server adds a multiplicative 0.75 move-speed modifier and removes it
 * when the charge stops.
 */
using CyvaVan.GameLog;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;

public class GiantHammer : ChargeButtonUpWeapon
{
    private static LazyResource<GameObject> _groundCrackEffect = new("Prefab/GroundCrack");
    private static LazyResource<GameObject> _weakCrackEffect = new("Prefab/WeakGroundCrack");
    
    /// <summary>
    /// Shot transform offset, applied in Equip.
    /// </summary>
    private readonly Vector2 _attackOffset = new(-1.97f, -0.51f);
    private readonly Vector3 _crackEffectSize = new(0.5f, 0.35f, 1);
    private StatModifierMultiplicative _statModifierMultiplicative;

    public override void Equip()
    {
        base.Equip();
        // Both hammer attack clips get an attack multiplier of 3.
        PlayerAttack.playerAnimation.SetClipAttackMultiplier(PlayerAnimation.AttackType.GiantHammer, 3);
        PlayerAttack.playerAnimation.SetClipAttackMultiplier(PlayerAnimation.AttackType.GiantHammerCharge, 3);
        PlayerAttack.FixShotTransform();
        PlayerAttack.ShotTransformOffset = _attackOffset;
    }

    public override void OnAttackStart()
    {
        // Only the owning client sends the commands, so each attack is processed once.
        if (!isOwned)
        {
            return;
        }

        var pos = PlayerAttack.shotTransform.position;
        CmdOnAttack(pos);
        CmdGroundCrackEffect(pos);
    }

    [Command]
    private void CmdOnAttack(Vector2 pos)
    {
        var attackTargets = Player.AttackTargets;
        var range = Data.Stat.AttackRange;
        var entities = EntityManager.GetAttackTargetsInRange(attackTargets, range, pos, 0.64f);
        int maxHitMultiplier = Player.PlayerStat.GetMaxHitMultiplier(RankController.RankData.AttackableTarget);
        // Targets are sorted by distance to the player, not to the slam point, then cut to the max
        // hit count. With 5 targets and a max of 3, the 2 farthest are dropped.
        entities = ZLinqDropInExtensions.OrderBy(entities, target => Vector2.Distance(target.transform.position, Player.transform.position)).ToList();
        if (entities.Count > maxHitMultiplier)
        {
            entities.RemoveRange(maxHitMultiplier, entities.Count - maxHitMultiplier);
        }

        foreach (Entity entity in entities)
        {
            var target = entity as LivingEntity;
            if (target == null)
            {
                continue;
            }

            if (!Player.CanDamage(target))
            {
                continue;
            }


            var atkEvent = GetAttackEvent()
                .SetTarget(target)
                .Build();

            atkEvent.target = target;
            // Damage scales with the charge pull ratio, so a half charge deals half the built
            // damage.
            atkEvent.damage *= ChargeWeapon.PullRatio;
            target.TakeDamage(atkEvent);
            AddFlatEffect(target);
        }
    }

    public override void OnChargeAttackStart()
    {
        base.OnChargeAttackStart();
    }

    public override void CmdOnChargeAttackStart()
    {
        base.CmdOnChargeAttackStart();
        // Stored so that CmdOnChargeAttackStop can remove the same modifier instance.
        _statModifierMultiplicative =
            new StatModifierMultiplicative(this, 0.75f, StatOrderType.Additive);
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

    private void AddFlatEffect(LivingEntity target)
    {
        if (target == null || target.LastingEffectHolder == null)
        {
            return;
        }

        // Flatten strength is WeaponValue × PullRatio × 1.8. WeaponValue 2 at a pull ratio of 0.5
        // gives 1.8.
        target.LastingEffectHolder.Add(new LastingEffects.FlattenedEffect(Player, Data.Stat.WeaponValue * (ChargeWeapon.PullRatio * 1.8f)));
    }

    #region 이펙트

    [Command]
    private void CmdGroundCrackEffect(Vector2 pos)
    {
        // Relays the owner's position so that every client draws the effect.
        RpcGroundCrackEffect(pos);
    }

    [ClientRpc]
    private void RpcGroundCrackEffect(Vector2 pos)
    {
        Effect effect = null;
        // A pull ratio below 0.5 uses the weak crack. At 0.4 it is weak, and at 0.5 it is the full
        // crack.
        if (ChargeWeapon.PullRatio < 0.5f)
        {
            effect = EffectManager.Instance.CreateEffect(_weakCrackEffect.Value, pos, Vector2.zero);
        }
        else
        {
            effect = EffectManager.Instance.CreateEffect(_groundCrackEffect.Value, pos, Vector2.zero);
        }

        // The scale includes z. An attack range of 3 gives (3, 2.1, 6).
        effect.transform.localScale = _crackEffectSize * Data.Stat.AttackRange * 2;
    }

    #endregion
}
