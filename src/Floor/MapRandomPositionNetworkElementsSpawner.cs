/*
 * Spawns a shuffled set of element prefabs at fixed transforms on the server, one element per
 * transform, and then notifies their IFloorReady components. SpawnElementAndReady first plays a
 * spawn effect at each transform, then calls SpawnElement and OnFloorReady in that order, so every
 * component collected while spawning gets notified. Elements and transforms are paired by index
 * after the shuffle, so the shorter array limits how many spawn.
 */
using System;
using System.Collections.Generic;
using Items;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Floor
{
    public class MapRandomPositionNetworkElementsSpawner : MapNetworkElement
    {
        [SerializeField]
        public NetworkIdentity[] _elements = Array.Empty<NetworkIdentity>();
        [SerializeField] 
        public Transform[] _transforms = Array.Empty<Transform>();

        [SerializeField] private bool isUnderworldMode = true;

        private readonly List<IFloorReady> _spawnedFloorReadyComponents = new();

        private readonly LazyAddressable<GameObject> _itemSpawnEffect = new("ItemSpawnEffect");
        
        /// <summary>
        /// Does nothing off the server or when either array is null or empty.
        /// </summary>
        protected override void SpawnElement()
        {
            if (!NetworkServer.active)
                return;
            
            if (_elements == null || _transforms == null)
                return;
            
            if (_elements.Length == 0 || _transforms.Length == 0)
                return;
            
            // Cloning keeps the serialized order intact. The loop is a Fisher-Yates shuffle, and
            // Range(0, i + 1) lets index i itself be chosen.
            var shuffledElements = (NetworkIdentity[])_elements.Clone();
            
            for (var i = shuffledElements.Length - 1; i > 0; i--)
            {
                var randomIndex = UnityEngine.Random.Range(0, i + 1);
                (shuffledElements[i], shuffledElements[randomIndex]) = (shuffledElements[randomIndex], shuffledElements[i]);
            }
            
            // Example: 5 elements and 3 transforms spawn 3 random elements and leave out 2; a null
            // slot is skipped without shifting later pairs.
            var spawnCount = Mathf.Min(shuffledElements.Length, _transforms.Length);
            for (var i = 0; i < spawnCount; i++)
            {
                if (shuffledElements[i] == null || _transforms[i] == null)
                    continue;

                SpawnAt(shuffledElements[i], _transforms[i]);
            }
        }

        private void SpawnAt(NetworkIdentity prefabToSpawn, Transform targetTransform)
        {
            targetTransform.GetPositionAndRotation(out var position, out var rotation);
            
            GameObject spawnedObject;

            // Underworld mode is set whenever isUnderworldMode is on; there is no ready state
            // here.
            if (prefabToSpawn.TryGetComponent(out Item item))
            {
                var spawnedItem = item.Data.Spawn(position,rotation);
                if (isUnderworldMode)
                {
                    spawnedItem.EnableUnderworldMode();
                }
                spawnedObject = spawnedItem.gameObject;
            }
            else if (prefabToSpawn.TryGetComponent(out LivingEntity livingEntity))
            {
                var spawnedEntity = NetworkPoolManager.Get(prefabToSpawn, position, rotation);
                if (isUnderworldMode && spawnedEntity.TryGetComponent(out LivingEntity spawnedLivingEntity))
                {
                    spawnedLivingEntity.EnableUnderworldMode();
                }
                spawnedObject = spawnedEntity.gameObject;
            }
            else
            {
                spawnedObject = NetworkPoolManager.Get(prefabToSpawn, position, rotation).gameObject;
            }

            if (isUnderworldMode && NetworkSingleton<Underworld>.IsExist)
            {
                // Checks the prefab to leave out items and entities, which got underworld mode
                // above.
                if (!prefabToSpawn.TryGetComponent(out Item _) && !prefabToSpawn.TryGetComponent(out LivingEntity _))
                {
                    if (spawnedObject.TryGetComponent(out NetworkIdentity networkIdentity))
                        NetworkSingleton<Underworld>.Instance.RegisterNetworkObject(networkIdentity);
                    else
                        NetworkSingleton<Underworld>.Instance.RegisterObject(spawnedObject);
                }
            }

            // Passing true also collects components on inactive children.
            var components = spawnedObject.GetComponentsInChildren<IFloorReady>(true);
            _spawnedFloorReadyComponents.AddRange(components);
        }

        public void SpawnElementAndReady()
        {
            foreach (var targetTransform in _transforms)
            {
                if (targetTransform == null)
                    continue;

                // An effect plays at every non-null transform, including ones left without an
                // element when there are fewer elements than transforms.
                NetworkSingleton<EffectManager>.Instance.CreateEffect(_itemSpawnEffect, targetTransform.position, Quaternion.identity);
            }
            
            SpawnElement();
            OnFloorReady();
        }

        /// <summary>
        /// Called when all objects are spawned. Notifies spawned components of floor ready.
        /// </summary>
        public void OnFloorReady()
        {
            foreach (var floorReady in _spawnedFloorReadyComponents)
            {
                floorReady.OnFloorReady();
            }

            // Cleared so a later call does not notify the same components again.
            _spawnedFloorReadyComponents.Clear();
        }
    }
}
