/*
 * When a living entity with one specific data id spawns, the server tells every client to build a
 * pooled HP slider for it.
 */
using Mirror;
using UnityEngine;

public class SharedHpSlider : NetworkBehaviour
{
    [SerializeField] private SharedHpSliderElement _hpSliderElement;

    private void Start()
    {
        GlobalEvent.OnSpawnedLivingEntityEvent += OnSpawnedLivingEntity;
    }

    private void OnDestroy()
    {
        GlobalEvent.OnSpawnedLivingEntityEvent -= OnSpawnedLivingEntity;
    }

    private void OnSpawnedLivingEntity(LivingEntity livingEntity)
    {
        // Every other entity is ignored.
        if (livingEntity.Data.Id != "Entity_SharedPlayer_168")
        {
            return;
        }

        // Only the server sends the RPC; elsewhere this handler stops here.
        if (NetworkServer.active)
        {
            RpcSpawnHpSliderElement(livingEntity);
        }
    }

    [ClientRpc]
    private void RpcSpawnHpSliderElement(LivingEntity livingEntity)
    {
        // The element is pulled from the pool under this object and activated before it is bound
        // to the entity.
        var hpSliderElement = PoolManager.Get(_hpSliderElement, gameObject.transform);
        hpSliderElement.gameObject.SetActive(true);
        hpSliderElement.InitializePlayer(livingEntity);
    }
}
