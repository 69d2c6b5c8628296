/*
 * Turns an item into an explosion on the server. Each CmdExplosion overload picks an attacker,
 * derives damage and range from the Explosive data, and asks ExplosionManager to create the blast.
 * It then breaks the item through the required BreakHandle and, when the attacker is a player,
 * raises a global explosion event. The overloads differ in how the attacker is chosen, which team
 * is passed, and the damage fallback and stat used.
 */
using System;
using Data.Items;
using Items;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

[RequireComponent(typeof(BreakHandle))]
public class ExplosionHandle : NetworkBehaviour, IWithData<Explosive>
{
    [SerializeField] private Transform explosionStartPos;

    /// <summary>
    /// Used to resize or replace the Explosive data radius.
    /// </summary>
    [SerializeField] private ExplosionType _explosionType;
    [SerializeField] private float _rangeMultiplier = 1f;
    private BreakHandle _breakHandle;

    [NonSerialized] public Entity Entity;

    public Explosive Data { get; set; }

    private void Awake()
    {
        _breakHandle = GetComponent<BreakHandle>();
        Entity = GetComponent<Entity>();
    }

    private void OnDrawGizmosSelected()
    {
        // Any exception, such as an unassigned start transform or Data in the editor, is
        // swallowed, so the gizmo is simply not drawn.
        try
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(explosionStartPos.position, Data.Radius);
        }
        catch
        {
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdExplosion(Item item)
    {
        // Attacker priority, lowest to highest: this object's Entity, then the previous holder's
        // entity, then the current holder's, and finally the BreakHandle's recorded Breaker.
        var attacker = item.PrevHolder == null ? Entity : item.PrevHolder.CurrentEntity;
        if (item.Holder != null)
            attacker = item.Holder.CurrentEntity;
        if (_breakHandle.Breaker != null)
            attacker = _breakHandle.Breaker;
        // Damage is a multiplier on the attacker's base attack, treating zero as 10, or 10 for
        // non-living attackers. With Data.Damage 3 and base attack 5, damage is 15; with base
        // attack 0 it is 30.
        var damage = Data.Damage * 10;
        if (attacker != null)
            if (attacker is LivingEntity livingEntity)
                damage = (livingEntity.Stat.AttackDamage.BaseValue == 0
                             ? 10
                             : livingEntity.Stat.AttackDamage.BaseValue) *
                         Data.Damage;

        // With no attacker the item still breaks, but no explosion is created.
        if (attacker == null)
        {
            Debug.LogError("ExplosionHandle CmdExplosion : Attacker is null");
            _breakHandle.OnBreak(new AttackEvent());
            return;
        }

        // A positive radius wins, so radius 2 with multiplier 1.5 gives 3; otherwise the range is
        // derived from the damage value alone.
        var range = Data.Radius > 0 ? Data.Radius * _rangeMultiplier : ExplosionManager.GetRange(Data.Damage);
        ExplosionManager.Instance.CreateExplosion(attacker, transform.position, damage, range,
            Entity.AttackTargets, Entity.Team, explosionType: _explosionType);
        _breakHandle.OnBreak(new AttackEvent());
        if (attacker is Player player)
            GlobalEvent.ExplosionEvent(player, explosionStartPos.position, range, damage);
    }

    [Command(requiresAuthority = false)]
    public void CmdExplosion(Item item, TeamType team)
    {
        var attacker = item.PrevHolder == null ? Entity : item.PrevHolder.CurrentEntity;
        if (item.Holder != null)
            attacker = item.Holder.CurrentEntity;
        if (_breakHandle.Breaker != null)
            attacker = _breakHandle.Breaker;
        // Unlike the first overload, this one uses a fallback of 20, reads the current
        // AttackDamage value rather than the base value, and passes the given team instead of
        // Entity.Team.
        var damage = Data.Damage * 20;
        if (attacker != null)
            if (attacker is LivingEntity livingEntity)
                damage = (livingEntity.Stat.AttackDamage.Value == 0
                             ? 20
                             : livingEntity.Stat.AttackDamage.Value) *
                         Data.Damage;
        var range = Data.Radius > 0 ? Data.Radius * _rangeMultiplier : ExplosionManager.GetRange(Data.Damage);
        if (attacker == null)
        {
            Debug.LogError("ExplosionHandle CmdExplosion : Attacker is null");
            _breakHandle.OnBreak(new AttackEvent());
            return;
        }

        ExplosionManager.Instance.CreateExplosion(attacker, transform.position, damage, range,
            Entity.AttackTargets, team, explosionType: _explosionType);
        _breakHandle.OnBreak(new AttackEvent());
        if (attacker is Player player)
            GlobalEvent.ExplosionEvent(player, explosionStartPos.position, range, damage);
    }

    [Command(requiresAuthority = false)]
    public void CmdExplosion(Item item, Entity attacker)
    {
        // The caller supplies the attacker directly, skipping the holder and Breaker resolution;
        // the damage rule matches the team overload.
        var damage = Data.Damage * 20;
        if (attacker != null)
            if (attacker is LivingEntity livingEntity)
                damage = (livingEntity.Stat.AttackDamage.Value == 0
                             ? 20
                             : livingEntity.Stat.AttackDamage.Value) *
                         Data.Damage;
        var range = Data.Radius > 0 ? Data.Radius * _rangeMultiplier : ExplosionManager.GetRange(Data.Damage);
        if (attacker == null)
        {
            Debug.LogError("ExplosionHandle CmdExplosion : Attacker is null");
            _breakHandle.OnBreak(new AttackEvent());
            return;
        }

        ExplosionManager.Instance.CreateExplosion(attacker, transform.position, damage, range,
            Entity.AttackTargets, Entity.Team, explosionType: _explosionType);
        _breakHandle.OnBreak(new AttackEvent());
        if (attacker is Player player)
            GlobalEvent.ExplosionEvent(player, explosionStartPos.position, range, damage);
    }
}
