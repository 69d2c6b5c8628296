/*
 * On the server only, waits after Start for the particle system's largest start lifetime. It then
 * drops SpawnCount entities around spawnTransform through EntityManager, each one picked by
 * weighted random choice from SpawnDatas. SetSpawnInfo replaces the table and recomputes
 * _totalWeight, which bounds the random draw; when it is not called, the serialized _totalWeight
 * is used. OnSpawnEnd fires once the spawn loop is done.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
using ZLinq;

public class EffectSpawnEntity : MonoBehaviour
{
    [Serializable]
    public struct SpawnData
    {
        public Entity Entity;
        public float Weight;
    }
    
    [SerializeField] private Transform spawnTransform;
    [SerializeField] public List<SpawnData> SpawnDatas = new();
    [SerializeField] public float SpawnCount = 2f;
    [SerializeField] private float spawnDistance = 1f;
    private ParticleSystem _particleSystem;
    
    [SerializeField] private float _totalWeight;
    
    public Action OnSpawnEnd;
    
    // Start is called once before the first execution of Update after the MonoBehaviour is created
    private void Start()
    {
        // Clients return here, so _particleSystem is never fetched and nothing spawns on their
        // side.
        if(!NetworkServer.active) return;
        
        _particleSystem = GetComponent<ParticleSystem>();
        
        if (spawnTransform == null)
        {
            spawnTransform = transform;
        }
        
        OnParticleStopped(destroyCancellationToken).Forget();
    }
    
    public void SetSpawnInfo(List<SpawnData> spawnDatas, float spawnCount, float spawnDistance, Transform spawnTransform)
    {
        SpawnDatas = spawnDatas;
        SpawnCount = spawnCount;
        this.spawnDistance = spawnDistance;
        this.spawnTransform = spawnTransform;
        // Recomputing the total keeps the roll range in step with the new table.
        _totalWeight = spawnDatas.Sum(x => x.Weight);
    }
    
    private async UniTask OnParticleStopped(System.Threading.CancellationToken cancellationToken)
    {
        await UniTask.WaitForSeconds(_particleSystem.main.startLifetime.constantMax, cancellationToken: destroyCancellationToken);

        Spawn();
    }
    
    private void Spawn()
    {
        // An empty table skips the loop and also skips OnSpawnEnd.
        if (SpawnDatas.Count == 0) return;
        
        // SpawnCount is a float, so a value of 2.5 gives three spawns (i = 0, 1, 2).
        for (int i = 0; i < SpawnCount; i++)
        {
            float roll = UnityEngine.Random.Range(0, _totalWeight);

            foreach (var data in SpawnDatas)
            {
                // The running roll walks down through the weights, and the first entry that takes
                // it to zero or below wins. Example: weights 1 and 3 give a total of 4; a roll of
                // 2.5 becomes 1.5 and then -1.5, so the second entry spawns.
                roll -= data.Weight;
                if (roll <= 0f)
                {
                    float randomDegree = UnityEngine.Random.Range(0f, 360f);

                    // The offset is a random point on a circle of radius spawnDistance around
                    // spawnTransform.
                    float x = spawnDistance * Mathf.Cos(randomDegree * Mathf.Deg2Rad);
                    float y = spawnDistance * Mathf.Sin(randomDegree * Mathf.Deg2Rad);
                    Vector2 spawnOffset = new Vector2(x, y);
                
                    MonoSingleton<EntityManager>.Instance.DropEntity(data.Entity, spawnTransform.position, spawnOffset, 0.5f, 0.3f, summonType: SummonType.Monster);
                    break;
                }
            }
        }
        
        OnSpawnEnd?.Invoke();
    }
}
