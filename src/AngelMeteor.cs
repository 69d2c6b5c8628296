/*
 * Meteor variant whose damage is a percentage of the nearest boss's maximum health, falling back
 * to flat damage, and which shows no warning range.
 */
using UnityEngine;
using Data;
using KBLegacySounds;

public class AngelMeteor : Meteor
{
    protected override float GetDamage()
    {
        var boss = Helpers.EntitySearcher.FindClosestEntity(transform.position,EntityType.Boss) as LivingEntity;
        
        if (boss == null) return damage;
        // With damage 5 and a boss of 2000 max health, the explosion deals 2000 * 0.05 = 100.
        return boss.Stat.MaxHealth.Value * (damage / 100);
    }

    protected override void SpawnWaringRange()
    {
    }
}
