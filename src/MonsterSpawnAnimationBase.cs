/*
 * Base class for a networked spawn effect. Subclasses create _monsterPrefab and report it through
 * OnMonsterSpawned.
 */
using System;
using Mirror;
using UnityEngine;

public abstract class MonsterSpawnAnimationBase : NetworkBehaviour
{
    [SerializeField]
    protected LivingEntity _monsterPrefab;

    public Action<LivingEntity> OnMonsterSpawned;
    public abstract void SpawnMonster(float healthRatio, LivingEntity spawner);
}
