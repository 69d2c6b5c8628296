/*
 * Replaces the entity's normal damage handling with its own. The server subtracts health and, at
 * zero or below, kills the entity, freezes it and raises the dead event. That event spawns the
 * split prefab at the same position with the same facing, then releases this object back to the
 * pool.
 */
using Mirror;
using Movements;
using UnityEngine;

// ReSharper disable once CheckNamespace
public class DeadSpawnEnemy : LivingEntityComponent
{
    [SerializeField]
    private Entity splitPrefab;

    private FlipByAgent _flipByAgent;

    private void Start()
    {
        _flipByAgent = GetComponent<FlipByAgent>();
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(TakeDamagePreProcessor);
        CurrentEntity.OnServerDeadEvent += SpawnSplitEnemy;
    }

    private void SpawnSplitEnemy(AttackEvent attackEvent)
    {
        WaveManager.SpawnMonster(splitPrefab.Data.Id, transform.position, SummonType.Monster, PingType.None).GetComponent<FlipByAgent>().SetIsWatchingLeft(_flipByAgent.IsWatchingLeft);
        // Runs after the spawn, so the position and facing read above are still valid.
        NetworkPoolManager.Release(gameObject);
    }
    
    protected virtual void TakeDamagePreProcessor(AttackEvent evt)
    {
        if (CurrentEntity.IsDead)
        {
            return;
        }

        // Dead entities and hits with zero or negative damage leave the event untouched.
        if (evt.damage <= 0f)
        {
            return;
        }
        
        // Marked on every peer, but only the server below applies health changes.
        evt.isProcessable = false;

        if (!NetworkServer.active)
        {
            return;
        }

        CurrentEntity.OnServerDamageTaken?.Invoke(evt);
        // E.g. Health 10 and damage 4 leave 6 and send RpcDamageTaken; damage 10 leaves 0 and
        // takes the death path.
        CurrentEntity.Health -= evt.damage;
        if (CurrentEntity.Health <= 0f)
        {
            NetworkSingleton<LivingEntityManager>.Instance.Kill(evt);
            CurrentEntity.IsFreeze = true;
            CurrentEntity.OnServerDeadEvent?.Invoke(evt);
        }
        else
        {
            CurrentEntity.RpcDamageTaken(evt);
        }
    }
}
