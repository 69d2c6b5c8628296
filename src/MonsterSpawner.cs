/*
 * Spawns a ring of monsters near the caster and counts the live ones. On attack, the server checks
 * for the "GameMerge" scene, a living caster and fewer than 30 tracked monsters. It then picks a
 * burst size and an anchor 2 units away at a random angle, and places a spawn animation object
 * around that anchor, each chosen by a weighted roll. When a spawn animation reports its monster,
 * that monster is tracked until its server-side death event removes it. Despawning the spawner
 * clears the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Attacks;
using BuildOnClient.Utils;
using Cysharp.Threading.Tasks;
using KBCore.Refs;
using CyvaVan.Data;
using Mirror;
using Movements;
using UnityEngine;

public class MonsterSpawner : Attack, IMonsterAttack
{
    private float _spawnDist = 2f;
    [SerializeField] private int _minSpawnCount = 4;
    [SerializeField] private int _maxSpawnCount = 6;
    [SerializeField] private List<SpawnData> _spawnDatas = new List<SpawnData>();
    private readonly List<LivingEntity> _spawnedMonsters = new List<LivingEntity>();
    /// <summary>
    /// Checked only before a burst, so the tracked count can pass 30 by up to one burst.
    /// </summary>
    private const int MaxSpawnLimit = 30;

    [Serializable]
    private struct SpawnData
    {
        public MonsterSpawnAnimationBase Entity;
        public float Weight;
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        _spawnedMonsters.Clear();
    }

    private void TrackSpawnedMonster(LivingEntity entity)
    {
        if (entity == null) return;

        _spawnedMonsters.Add(entity);
        entity.OnServerDeadEvent += RemoveMonster;
    }

    private void RemoveMonster(AttackEvent attackEvent)
    {
        // The dying monster is taken from the event's target; targets that are not living entities
        // are ignored.
        var entity = attackEvent.target as LivingEntity;
        if (entity == null)
            return;

        _spawnedMonsters.Remove(entity);
        entity.OnServerDeadEvent -= RemoveMonster;
    }

    private void SpawnMonsterFunc()
    {
        if (!NetworkServer.active)
            return;
        if (CurrentEntity.IsDead)
            return;
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name != "GameMerge")
            return;
        if (_spawnedMonsters.Count >= MaxSpawnLimit)
            return;

        int spawnCount = UnityEngine.Random.Range(_minSpawnCount, _maxSpawnCount + 1);
        float angle = 0f;
        int randomAngle = UnityEngine.Random.Range(0, 360);

        Vector3 anchor = GetPosition(_spawnDist, randomAngle, transform.position);
        for (int i = 0; i < spawnCount; i++)
        {
            var spawn =
                NetworkPoolManager.Get<MonsterSpawnAnimationBase>(
                    PickSpawnEntity(),
                    GetPosition(0.1f, angle, anchor));
            spawn.OnMonsterSpawned += TrackSpawnedMonster;
            spawn.SpawnMonster(1f, CurrentEntity);
            // Angles are evenly spaced: 4 spawns sit at 0, 90, 180 and 270 degrees, 0.1 units from
            // the anchor.
            angle += 360f / spawnCount;
        }
    }

    private MonsterSpawnAnimationBase PickSpawnEntity()
    {
        float total = 0f;
        foreach (var data in _spawnDatas)
            total += Mathf.Max(0f, data.Weight);
        // With no positive weight, the pick is uniform over all entries.
        if (total <= 0f)
            return _spawnDatas[UnityEngine.Random.Range(0, _spawnDatas.Count)].Entity;

        float roll = UnityEngine.Random.Range(0f, total);
        MonsterSpawnAnimationBase picked = null;
        foreach (var data in _spawnDatas)
        {
            float weight = Mathf.Max(0f, data.Weight);
            if (weight <= 0f) continue;
            picked = data.Entity;
            roll -= weight;
            // Weights 1 and 3 give a total of 4; a roll of 2.5 drops to 1.5 after the first entry
            // and to -1.5 after the second, so the second is picked. Entries with zero or negative
            // weight are never picked here.
            if (roll < 0f) break;
        }
        return picked;
    }

    protected UnityEngine.Vector2 GetPosition(float distance, float angleInDegrees, UnityEngine.Vector2 anchor)
    {
        // convert to radians
        float angle = angleInDegrees * UnityEngine.Mathf.Deg2Rad;
        // Halving the sine flattens the ring into an ellipse twice as wide as tall.
        return distance * new UnityEngine.Vector2(UnityEngine.Mathf.Cos(angle), UnityEngine.Mathf.Sin(angle)/2) + anchor;
    }

    protected override void OnAttack(UnityEngine.Vector2 direction)
    {
        SpawnMonsterFunc();
    }

    public void ExecuteAttackAction()
    {
    }

    public void StartAttackAniAction()
    {
    }

    public void EndAttackAniAction()
    {
        OnAttackEnd();
    }

    public void QuitAttackAnimationState()
    {
    }
}
