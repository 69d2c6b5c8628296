/*
 * Pooled effect that, the first time it is enabled after each pool spawn, asks its assigned
 * OresterBoss to spawn a ground bullet at its position; until SetOrester is called it does
 * nothing.
 */
using Unity.Mathematics;
using UnityEngine;

public class OresterBulletEffectSpawn : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private bool _hasSpawned;
    private OresterBoss _oresterBoss;
    public void OnDespawned()
    {

    }


    public void OnSpawned()
    {
        _hasSpawned = false;
    }
    
    public void SetOrester(OresterBoss orester)
    {
        _oresterBoss = orester;
    }

    private void OnEnable()
    {
        if (_oresterBoss == null)
            return;
        
        if (!_hasSpawned)
        {
            _oresterBoss.SpawnGroundBulletEntity(transform.position);
            _hasSpawned = true;
        }
    }
}
