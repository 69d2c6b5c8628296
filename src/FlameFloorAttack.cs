/*
 * Burning floor: each living target in range gets a five-second burn carrying the floor's damage,
 * at most once per second per target, and targets immune to burn are added to the immunity list
 * the base class skips.
 */
using System.Collections.Generic;
using CyvaVan.Util;
using UnityEngine;

public class FlameFloorAttack : LastingEffectFloor
{
    private readonly LazyAddressable<GameObject> _bulletFlamePrefab = new("BurnEffect");
    private readonly Dictionary<Bullet, BulletInfo> _bulletInfos = new();
   
    private readonly Dictionary<Entity, float> _attackedTime = new();
    
    private struct BulletInfo
    {
        public Bullet Bullet;
        public GameObject Effect;
        public ParticleSystem Particle;
    }
    
    public override void OnSpawned()
    {
        base.OnSpawned();
        _attackedTime.Clear();
    }

    protected override void CmdAddLastingEffect(Entity target)
    {
        if (target is not LivingEntity livingEntity)
            return;
        // A target burned at t=3.0 is ignored until Time.time reaches 4.0; OnSpawned clears this
        // map so a reused floor starts fresh.
        if (_attackedTime.ContainsKey(target) && Time.time - _attackedTime[target] < 1f)
            return;
        NetworkSingleton<LastingEffects.LastingEffectManager>.Instance.AddBurnLastingEffect(livingEntity, Attacker, 5f, Damage);

        if (livingEntity.ImmuneStatusEffect.HasFlagNonAlloc(StatusEffect.Burn))
            ImmuneTargets.Add(target);
        _attackedTime[target] = Time.time;
    }
}
