/*
 * Spawns a pooled monster spawn animation here, passing a full health ratio of 1 and no spawner.
 */
using UnityEngine;

public class SpawnFlowerMonster : MonoBehaviour
{
    [SerializeField] private MonsterSpawnAnimationBase monsterSpawnPrefab;

    public void Spawn()
    {
        NetworkPoolManager.Get(monsterSpawnPrefab, transform.position, Quaternion.identity)
            .SpawnMonster(1, null);
    }
}
