/*
 * Routes damage through the networked LivingEntityManager. The taker is written onto the event as
 * its target and dead living entities are skipped. The event then goes straight to the manager
 * when this process runs the server, or as a command to it otherwise. The other overloads build a
 * plain event from attacker and damage, or send one event to many takers.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public static class DamageTakerExtension
{
    public static void TakeDamage(this IDamageTaker damageTaker, AttackEvent attackEvent)
    {
        if (damageTaker == null)
            throw new InvalidOperationException("damageTaker 와따 어떻게 Null을 때릴 수 있냐고");
        switch (damageTaker)
        {
            // This case must precede the plain LivingEntity case, otherwise dead entities would
            // match it and still be hit.
            case LivingEntity {IsDead: true}:
                return;
            case LivingEntity livingEntity:
                attackEvent.target = livingEntity;
                break;
            case Entity entity:
                attackEvent.target = entity;
                break;
        }
        if(NetworkServer.active)
            NetworkSingleton<LivingEntityManager>.Instance.TakeDamage(attackEvent);
        else
            NetworkSingleton<LivingEntityManager>.Instance.CmdTakeDamage(attackEvent);
    }

    public static void TakeDamage(this IDamageTaker damageTaker, Entity attacker, float damage)
    {
        damageTaker.TakeDamage(new AttackEvent(attacker, damage, Vector2.zero, Vector2.zero, 0f));
    }

    /// <summary>
    /// The same AttackEvent instance goes to every taker, so its target field is overwritten on
    /// each call and ends as the last taker's.
    /// </summary>
    public static void TakeDamage(this IEnumerable<IDamageTaker> damageTakers, AttackEvent attackEvent)
    {
        foreach (var damageTaker in damageTakers)
            damageTaker.TakeDamage(attackEvent);
    }
}
