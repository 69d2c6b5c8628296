/*
 * On the server, starts an async task that drops each configured monster type around the break
 * point, choosing each type's count by the room player count. Monsters spawn one at a time with a
 * short delay between them, and spawned entities can be switched into underworld mode. With
 * _enableOverworld off, the event runs only while an Underworld instance reports that it is
 * active.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Mirror;

public class SpawnMonsterEvent : BreakedEvent
{
    [System.Serializable]
    public struct MonsterSpawnEntry
    {
        [Tooltip("소환할 몬스터")]
        public LivingEntity monster;
        
        /// <summary>
        /// Index 0 is for one player; a list shorter than the player count makes that monster get
        /// skipped.
        /// </summary>
        [Tooltip("플레이어 수에 따른 소환 개수 [1인, 2인, 3인, 4인]")]
        public int[] amounts;
    }

    [Header("Monster Settings")]
    [SerializeField] private List<MonsterSpawnEntry> _monsters = new List<MonsterSpawnEntry>();
    [SerializeField] private float _spawnRange = 4f;
    [SerializeField] private float _spawnDelayBetweenMonsters = 0.05f;

    [SerializeField] private bool _enableUnderworldMode;
    [SerializeField] private bool _enableOverworld = true;
    
    [Server]
    public override void Execute(Vector3 position, AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;
        
        if (!_enableOverworld)
        {
            if(!Floor.Underworld.IsExist || !Floor.Underworld.Instance.IsUnderworld.CurrentValue)
            {
                return;
            }
        }
        // Forget runs the task without Execute waiting for it, so spawning goes on after Execute
        // returns.
        SpawnMonsters(position).Forget();
    }
    
    private async UniTask SpawnMonsters(Vector3 position)
    {
        Vector3 spawnPosition = position + new Vector3(0, 0.1f, 0);
        await UniTask.WaitForSeconds(0.02f);
        // Clamped to 1 to 4 so it can index amounts; without a PlayerManager it counts as one
        // player.
        int playerCount = PlayerManager.IsExist ? Mathf.Clamp(PlayerManager.RoomPlayerCount, 1, 4) : 1;
        
        foreach (var monsterEntry in _monsters)
        {
            if (monsterEntry.monster == null || monsterEntry.amounts == null || monsterEntry.amounts.Length < playerCount)
                continue;
            
            // With a batch size of 1, each monster gets its own pass, so an amount of 4 gives 4
            // spawns with a delay after each one but the last.
            int batchSize = 1;
            int remainingMonsters = monsterEntry.amounts[playerCount-1];
            
            while (remainingMonsters > 0)
            {
                int monstersToSpawn = Mathf.Min(batchSize, remainingMonsters);
                remainingMonsters -= monstersToSpawn;
                
                for (int i = 0; i < monstersToSpawn; i++)
                {
                    // Offsets lie on the circle of radius _spawnRange, not inside it.
                    var angle = Random.Range(0f, 360f);
                    var x = _spawnRange * Mathf.Cos(angle * Mathf.Deg2Rad);
                    var y = _spawnRange * Mathf.Sin(angle * Mathf.Deg2Rad);
                    var offset = new Vector2(x, y);
                    var entity = EntityManager.Instance.DropEntity(monsterEntry.monster, spawnPosition, (Vector3)offset, 
                        1f, 0.3f, ExplosionManager.YRatio);

                    if (entity != null && _enableUnderworldMode)
                    {
                        entity.EnableUnderworldMode();
                    }
                }
                
                if (remainingMonsters > 0)
                {
                    await UniTask.WaitForSeconds(_spawnDelayBetweenMonsters);
                }
            }
        }
    }

    public override void DrawGizmos(Vector3 position)
    {
        base.DrawGizmos(position);
        
        Gizmos.color = new Color(1f, 0f, 0f, 0.3f);
        Gizmos.DrawWireSphere(position, _spawnRange);
        
        Gizmos.color = Color.red;
        for (int i = 0; i < 8; i++)
        {
            float angle = (i / 8f) * 360f;
            float x = _spawnRange * Mathf.Cos(angle * Mathf.Deg2Rad);
            float y = _spawnRange * Mathf.Sin(angle * Mathf.Deg2Rad);
            Gizmos.DrawWireSphere(position + new Vector3(x, y, 0), 0.2f);
        }
    }
}
