/*
 * Floor that, instead of dealing direct hits, passes each target in its radius to
 * CmdAddLastingEffect, which subclasses override to apply status effects. Init sets attacker,
 * radius and damage, schedules the disable after holdingTime, and scatters pooled visual effects
 * when a prefab is set; OnDisable returns them to the pool and clears the immunity list.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class LastingEffectFloor : FloorAttack
{
    [SerializeField]
    int _effectMinCount = 1;
    [SerializeField]
    int _effectMaxCount = 6;
    
    [SerializeField]
    protected GameObject _effectPrefab;
    
    [SerializeField]
    EntityType _entityType = EntityType.All;

    List<GameObject> _effectPrefabs = new();
    
    protected List<Entity> ImmuneTargets = new();


    protected float Radius;
    protected float Damage;
    
    int[,] _positions;
  
    public virtual void Init(Entity attacker, float radius, float damage, float holdingTime = 5, float duration = 5)
    {
        Attacker = attacker;
        Radius = radius;
        Damage = damage;
        Disable(holdingTime).Forget();
        if (this._effectPrefab != null)
            RandomSpreadEffects();
    }
    
    protected void RandomSpreadEffects()
    {
        // The grid covers the radius in whole units: radius 2 gives a 5×5 grid of cells offset
        // from -2 to 2 on each axis.
        var arrayLength = (int)Radius * 2 + 1;
        _positions = new int[arrayLength, arrayLength];
        for (var i = 0; i < _positions.GetLength(0); i++)
        {
            for (var j = 0; j < _positions.GetLength(1); j++)
            {
                _positions[i, j] = Random.Range(_effectMinCount, _effectMaxCount);
            }
        }

        for (var i = 0; i < _positions.GetLength(0); i++)
        {
            for (var j = 0; j < _positions.GetLength(1); j++)
            {
                // Only cells whose rolled count is zero and that lie strictly inside the radius
                // spawn an effect.
                if (_positions[i, j] != 0)
                    continue;
                var position = new Vector3(i - Radius, j - Radius,transform.position.z);
                if (position.magnitude >= Radius)
                    continue;
                // Halving y squashes the circle into an ellipse, and the effect is then pulled 0.5
                // toward the center; e.g. cell offset (1,0) with z 0 lands at (0.5,0) from the
                // floor.
                position.y /= 2f;
                var worldPosition = transform.position + position - position.normalized * 0.5f;
                _effectPrefabs.Add(PoolManager.Get(_effectPrefab, worldPosition));
            }
        }
    }
    protected override void AttackClosetTarget()
    {
        foreach (var target in EntityManager.GetAttackTargetsInRange(_entityType,
                     Radius, transform.position, yRatio: .64f))
        {
            if (ImmuneTargets.Contains(target))
                continue;
            if (target is Player player)
            {
                if (!player.isOwned)
                    continue;
            }
            else if (!NetworkServer.active)
                continue;
            OnAttack?.Invoke(target);
            CmdAddLastingEffect(target);
        }
    }
    
    protected virtual void CmdAddLastingEffect(Entity target)
    {
    }

    void OnDisable()
    {
        ImmuneTargets.Clear();
        if (_effectPrefab == null)
            return;
        _effectPrefabs.ForEach(PoolManager.Release);
        _effectPrefabs.Clear();
    }
}
