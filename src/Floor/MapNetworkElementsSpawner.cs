/*
 * Spawns networked items, living entities and other objects on random grid cells of a floor, on
 * the server only, and then tells what it spawned that the floor is ready. SpawnElements, run from
 * Awake unless spawnManually is set, keeps the entries that resolve a prefab and groups them by id
 * or prefab name. It rolls one count per group and spawns a random member of the group for each
 * count, yielding a frame after every spawnBatchSize spawns. Each spawn locks its cell, plays an
 * effect, may register with the Underworld and hooks a removal callback that frees the cell again.
 * After the last group, OnFloorReady notifies the IFloorReady components collected from all
 * spawns.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

namespace Floor
{
    /// <summary>
    /// ExecuteAlways makes Awake run in the editor too; the NetworkServer.active check in
    /// SpawnElements stops spawning there unless a server is running.
    /// </summary>
    [ExecuteAlways]
    [PrefabLabel("MapNetworkElementsSpawner")]
    public class MapNetworkElementsSpawner : MonoBehaviour, IFloorReady
    {
        /// <summary>
        /// Entries that share an id form one group; entries without an id are grouped by prefab
        /// name. The first entry of a group sets the count, and each spawn picks any member with
        /// equal odds.
        /// </summary>
        [Header("Spawn Settings")] [SerializeField]
        List<SpawnObjectInfo> spawnObjectList = new();

        /// <summary>
        /// When true, items and living entities spawned before SetReady(true) get underworld mode,
        /// and other spawned objects are registered with the Underworld if one exists.
        /// </summary>
        [SerializeField] private bool isUnderworldMode = true;
        /// <summary>
        /// Used as a modulus, so it must be at least 1. With 3 and a count of 7, the loop yields
        /// after spawns 3 and 6, and once more after the group.
        /// </summary>
        [Tooltip("한 프레임에 스폰할 오브젝트 수")] [SerializeField]
        private int spawnBatchSize = 3;

        [Header("Grid Settings")]
        [SerializeField]
        private GridSystem gridSystem;

        /// <summary>
        /// Objects still tracked; OnObjectDestroyed checks membership here so its cleanup runs once
        /// per object, and CleanupSpawnedObjects releases whatever is left.
        /// </summary>
        private readonly List<GameObject> _spawnedObjects = new();
        /// <summary>
        /// The cell each tracked object holds; entries are added and removed together with
        /// _spawnedObjects.
        /// </summary>
        private readonly Dictionary<GameObject, GridSystem.Grid> _objectGridMap = new();
        /// <summary>
        /// IFloorReady components found under spawned objects, inactive children included;
        /// OnFloorReady notifies and clears them.
        /// </summary>
        private readonly List<IFloorReady> _spawnedFloorReadyComponents = new();

        // ready여부
        private bool _isReady = false;

        // 리소스
        private readonly LazyResource<GameObject> _itemSpawnEffect =
            new("Network/NetworkItemSpawnEffect");
        /// <summary>
        /// When set, Awake spawns nothing and SpawnElements has to be called from elsewhere.
        /// </summary>
        [SerializeField]
        private bool spawnManually;

        protected virtual void Awake()
        {
            if (spawnManually)
            {
                return;
            }
            SpawnElements();
        }

        public void SpawnElements()
        {
            // Only the server spawns; anywhere else this call does nothing.
            if (!NetworkServer.active)
            {
                return;
            }
            // Without a grid there is no cell to place objects in.
            if (gridSystem == null || gameObject.scene.name == null)
            {
                return;
            }
            // Fire-and-forget, so SpawnElements returns before anything is spawned; the
            // OnFloorReady call at the end marks completion.
            SpawnElementAsync().Forget();
            
            async UniTaskVoid SpawnElementAsync()
            {
                // Entries whose prefab cannot be resolved now are dropped. For id entries this
                // already rolls and discards a random prefab, and each spawn below resolves again.
                List<SpawnObjectInfo> objectList = FilterSpawnableObjects();
                if (objectList.Count == 0)
                {
                    // With nothing spawnable, OnFloorReady is not called from here.
                    return;
                }
                
                // Example: two entries with id HealBox form one group. The first entry's minCount,
                // maxCount and percent set the group's count, and each spawn picks either entry.
                System.Linq.IGrouping<string, SpawnObjectInfo>[] objectGroupings = objectList.GroupBy(GetSpawnKey).ToArray();
                
                foreach (var group in objectGroupings)
                {
                    var identicalObject = group.First();
                    var totalSpawnCount = CalculateSpawnCount(identicalObject);

                    for (var spawnIndex = 0; spawnIndex < totalSpawnCount; spawnIndex++)
                    {
                        // Picking again for every spawn makes the count apply to the group as a
                        // whole, not to each entry.
                        var selectedObject = group.ElementAt(Random.Range(0, group.Count()));
                        
                        SpawnObject(selectedObject);

                        // Yields after every spawnBatchSize-th spawn so the work is spread over
                        // frames.
                        if ((spawnIndex + 1) % spawnBatchSize == 0)
                        {
                            await UniTask.Yield();
                        }
                    }

                    // A partial last batch gets one more yield so the next group starts on a fresh
                    // frame; a full batch has already yielded, and a count of 0 gives no yield.
                    if (totalSpawnCount % spawnBatchSize != 0)
                    {
                        await UniTask.Yield();
                    }
                }
                
                // Runs once after every group, so components collected from all spawns are
                // notified together.
                OnFloorReady();
            }
        }

        /// <summary>
        /// The empty-string fallback covers an entry that has neither an id nor a prefab.
        /// </summary>
        private string GetSpawnKey(SpawnObjectInfo info)
        {
            if (!string.IsNullOrEmpty(info.id))
            {
                return info.id;
            }
            return info.prefab != null ? info.prefab.name : "";
        }
        
        private List<SpawnObjectInfo> FilterSpawnableObjects()
        {
            var validObjects = new List<SpawnObjectInfo>();

            foreach (var objectInfo in spawnObjectList)
            {
                if (objectInfo.GetPrefab() == null)
                {
                    continue;
                }

                validObjects.Add(objectInfo);
            }

            return validObjects;
        }

        /// <summary>
        /// minCount is guaranteed, and each of the maxCount - minCount extra slots is added with a
        /// chance of percent out of 100. Example: min 1, max 3, percent 50 makes two rolls; rolls
        /// of 20 and 70 give 1 + 1 = 2. If maxCount is below minCount, the loop makes no rolls and
        /// minCount is returned.
        /// </summary>
        private int CalculateSpawnCount(SpawnObjectInfo info)
        {
            var spawnCount = info.minCount;

            var remainingCount = info.maxCount - info.minCount;
            for (var i = 0; i < remainingCount; i++)
            {
                var randomValue = Random.Range(0f, 100f);

                if (randomValue < info.percent)
                {
                    spawnCount++;
                }
            }

            return spawnCount;
        }

        /// <summary>
        /// Resolves the prefab again, takes a random available cell, plays the effect at a random
        /// point in it, then tracks the object and hooks the cleanup that frees the cell.
        /// </summary>
        private void SpawnObject(SpawnObjectInfo info)
        {
            if (gridSystem == null)
            {
                return;
            }

            var prefab = info.GetPrefab();
            
            if (prefab == null)
            {
                return;
            }

            var selectedGrid = gridSystem.GetRandomAvailableGrid();
            
            // The cell is Locked here and set back to Available in OnObjectDestroyed, so it is
            // reused only after its object goes away.
            gridSystem.SetGridState(selectedGrid, GridSystem.GridState.Locked);

            var position = selectedGrid.GetRandomPosition();

            // An entry's own effect takes precedence over the shared default held in
            // _itemSpawnEffect.
            var effect = info.overrideEffect != null ? info.overrideEffect : _itemSpawnEffect.Value;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(
                effect,
                position,
                Quaternion.identity
            );

            var spawnedObject = SpawnByType(prefab, position);
            if (spawnedObject == null)
            {
                return;
            }

            _spawnedObjects.Add(spawnedObject);

            _objectGridMap[spawnedObject] = selectedGrid;
            
            // Items and living entities are skipped here because SpawnByType already gave them
            // underworld mode.
            if (isUnderworldMode && NetworkSingleton<Underworld>.IsExist)
            {
                if (!spawnedObject.TryGetComponent(out Item _) && !spawnedObject.TryGetComponent(out LivingEntity _))
                {
                    // Networked objects register by identity, others as plain GameObjects;
                    // OnObjectDestroyed makes the same choice when it unregisters.
                    if (spawnedObject.TryGetComponent(out NetworkIdentity networkIdentity))
                        NetworkSingleton<Underworld>.Instance.RegisterNetworkObject(networkIdentity);
                    else
                        NetworkSingleton<Underworld>.Instance.RegisterObject(spawnedObject);
                }
            }
            
            // Collection has to happen before OnFloorReady runs at the end of SpawnElementAsync.
            CollectFloorReadyFromObject(spawnedObject);
            RegisterCleanupCallbacks(spawnedObject, selectedGrid);
        }

        /// <summary>
        /// Items spawn through their data's Spawn; living entities and everything else come from
        /// NetworkPoolManager. Items and entities get underworld mode while isUnderworldMode is on
        /// and SetReady(true) has not been called.
        /// </summary>
        private GameObject SpawnByType(NetworkIdentity prefab, Vector2 position)
        {
            if (prefab.TryGetComponent(out Item item))
            {
                var spawnedItem = item.Data.Spawn(position);
                
                // Set underworld mode if not ready
                if (isUnderworldMode && _isReady == false)
                {
                    spawnedItem.EnableUnderworldMode();
                }
                
                return spawnedItem.gameObject;
            }

            if (prefab.TryGetComponent(out LivingEntity livingEntity))
            {
                var spawnedEntity = NetworkPoolManager.Get(prefab, position, Quaternion.identity);
                
                // Set underworld mode if not ready
                if (isUnderworldMode && _isReady == false)
                {
                    // Looked up on the spawned instance, because the LivingEntity found earlier
                    // belongs to the prefab asset.
                    if (spawnedEntity.TryGetComponent(out LivingEntity spawnedLivingEntity))
                    {
                        spawnedLivingEntity.EnableUnderworldMode();
                    }
                }
                
                return spawnedEntity.gameObject;
            }

            return NetworkPoolManager.Get(prefab, position, Quaternion.identity).gameObject;
        }
        
        /// <summary>
        /// Affects only objects spawned after the call; those already spawned keep their mode.
        /// </summary>
        public void SetReady(bool ready)
        {
            _isReady = ready;
        }
        
        /// <summary>
        /// Hooks a single removal signal per object, chosen in this order: IUnavailable, then Item,
        /// LivingEntity, StructureEntity. An object with none of these stays tracked until
        /// OnDestroy.
        /// </summary>
        private void RegisterCleanupCallbacks(GameObject spawnedObject, GridSystem.Grid grid)
        {
            if (spawnedObject.TryGetComponent<IUnavailable>(out var unavailable))
            {
                // The lambda captures the object and its cell, so cleanup needs no lookup in
                // _objectGridMap.
                unavailable.RegisterUnavailableCallback(() => OnObjectDestroyed(spawnedObject, grid));
            }
            else if (spawnedObject.TryGetComponent<Item>(out var item))
            {
                item.OnRemoveEvent += (_, _) => OnObjectDestroyed(spawnedObject, grid);
            }
            else if (spawnedObject.TryGetComponent<LivingEntity>(out var living))
            {
                living.OnServerDeadEvent += _ => OnObjectDestroyed(spawnedObject, grid);
            }
            else if (spawnedObject.TryGetComponent<StructureEntity>(out var structure))
            {
                structure.OnServerDestroyed += _ => OnObjectDestroyed(spawnedObject, grid);
            }
        }
        
        private void OnObjectDestroyed(GameObject obj, GridSystem.Grid grid)
        {
            // A second firing for the same object finds it already gone and does nothing.
            if (!_spawnedObjects.Contains(obj))
            {
                return;
            }
            
            _spawnedObjects.Remove(obj);
            _objectGridMap.Remove(obj);

            if (gridSystem != null)
            {
                gridSystem.SetGridState(grid, GridSystem.GridState.Available);
            }
            
            // Chooses the unregister call the same way SpawnObject chose the register call.
            if (isUnderworldMode && NetworkSingleton<Underworld>.IsExist)
            {
                if (obj.TryGetComponent(out NetworkIdentity networkIdentity))
                {
                    NetworkSingleton<Underworld>.Instance.UnregisterNetworkObject(networkIdentity);
                }
                else
                {
                    NetworkSingleton<Underworld>.Instance.UnregisterObject(obj);
                }
            }
        }

        private void CollectFloorReadyFromObject(GameObject obj)
        {
            if (obj == null) return;
            // Passing true also collects components on inactive children.
            var components = obj.GetComponentsInChildren<IFloorReady>(true);
            _spawnedFloorReadyComponents.AddRange(components);
        }

        /// <summary>
        /// Called when all objects are spawned. Notifies spawned components of floor ready.
        /// </summary>
        public void OnFloorReady()
        {
            // Also satisfies IFloorReady, so a parent spawner that collected this object can
            // trigger it. Each call is wrapped so one throwing component does not stop the rest.
            foreach (var floorReady in _spawnedFloorReadyComponents)
            {
                try
                {
                    floorReady.OnFloorReady();
                }
                catch (System.Exception e)
                {
                    Debug.LogError($"[MapNetworkElementsSpawner] Error in OnFloorReady: {e}");
                }
            }

            // Cleared so a later call does not notify the same components twice.
            _spawnedFloorReadyComponents.Clear();
        }
        
        private void OnDestroy()
        {
            // With an Underworld present, spawned objects are only forgotten and are not released
            // here.
            if (isUnderworldMode && NetworkSingleton<Underworld>.IsExist)
            {
                _spawnedObjects.Clear();
                _objectGridMap.Clear();
                return;
            }
            
            // Only the server returns pooled network objects.
            if (!NetworkServer.active)
            {
                return;
            }

            CleanupSpawnedObjects();
        }
        
        private void CleanupSpawnedObjects()
        {
            foreach (var obj in _spawnedObjects)
            {
                if (obj == null)
                    continue;

                // Items with a holder are left with that holder.
                if (obj.TryGetComponent(out Item item) && item.Holder != null)
                {
                    continue;
                }

                // Networked objects go back to the pool; the rest are destroyed.
                if (obj.TryGetComponent(out NetworkIdentity networkIdentity))
                {
                    NetworkPoolManager.Release(networkIdentity);
                }
                else
                {
                    Destroy(obj);
                }
            }
            
            _spawnedObjects.Clear();
            _objectGridMap.Clear();
        }
        
        private void OnDrawGizmos()
        {
            if (gridSystem == null)
            {
                return;
            }

            // Draws only when a grid is assigned, marking the spawner's position in the scene
            // view.
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireSphere(transform.position, 0.5f);
        }

        /// <summary>
        /// One spawn entry. Its tooltips say percent is the chance for each try from min to max,
        /// minCount is always spawned, and an empty prefab is resolved from id.
        /// </summary>
        [Serializable]
        public class SpawnObjectInfo
        {
            [Tooltip("스폰 확률 (0~100%), Min 이후 Max까지 각 시도마다 적용")]
            [Range(0f, 100f)] public float percent = 50f;
            [Tooltip("최소 스폰 개수 (무조건 보장됨)")] public int minCount = 1;
            [Tooltip("최대 스폰 개수 (확률에 따라 Min에서 Max까지)")] public int maxCount = 3;
            [Tooltip("스폰할 네트워크 프리팹 (비어있으면 ID에서 자동으로 가져옴)")] public NetworkIdentity prefab;
            /// <summary>
            /// Replaces the default spawn effect when set.
            /// </summary>
            public GameObject overrideEffect;
            [Tooltip("특수 ID 또는 Spawner_ ID\n" +
                     "- HealBox: 회복 아이템 상자 (랜덤)\n" +
                     "- MeleeBox: 근접 무기 상자 (랜덤)\n" +
                     "- RangedBox: 원거리 무기 상자 (랜덤)\n" +
                     "- WeaponBox: 무기 상자 (근접/원거리 50:50)\n" +
                     "- BombBox: 폭발 아이템 상자 (랜덤)\n" +
                     "- CommonWeapon/UncommonWeapon/RareWeapon/EpicWeapon/LegendaryWeapon/MysticWeapon/DevilWeapon: 해당 등급의 무기 (랜덤)\n" +
                     "- BadgeWeapon: 현재 보유한 Badge Weapon 중 랜덤\n" +
                     "- Spawner_XXX: 특정 스포너 직접 참조\n" +
                     "프리팹이 없으면 ID에서 자동으로 프리팹을 가져옴")]
            public string id = "";

            /// <summary>
            /// An explicit prefab wins. Otherwise the id is resolved through the BaseItemSpawner
            /// singleton, and most ids pick at random, so two calls can return different prefabs.
            /// </summary>
            public NetworkIdentity GetPrefab()
            {
                if (prefab != null)
                {
                    return prefab;
                }
                
                // Without an id or a spawner there is nothing to resolve.
                if (string.IsNullOrEmpty(id) || !NetworkSingleton<BaseItemSpawner>.IsExist)
                {
                    return null;
                }
                
                var spawner = NetworkSingleton<BaseItemSpawner>.Instance;

                switch (id)
                {
                    case "HealBox":
                        return GetRandomSpawnerByType(spawner, Data.SpawnerType.Heal);
                    
                    case "MeleeBox":
                        return GetRandomSpawnerByType(spawner, Data.SpawnerType.Melee);
                    
                    case "RangedBox":
                        return GetRandomSpawnerByType(spawner, Data.SpawnerType.Ranged);
                    
                    case "WeaponBox":
                        // Melee or ranged with even odds, then a random spawner of that type.
                        return UnityEngine.Random.value < 0.5f 
                            ? GetRandomSpawnerByType(spawner, Data.SpawnerType.Melee)
                            : GetRandomSpawnerByType(spawner, Data.SpawnerType.Ranged);
                    
                    case "BombBox":
                        return GetRandomSpawnerByPrefix(spawner, "Spawner_BombBox_");
                    
                    case "CommonWeapon":
                        return GetRandomWeaponByRank(Data.Weapons.WeaponRank.Common);
                    
                    case "UncommonWeapon":
                        return GetRandomWeaponByRank(Data.Weapons.WeaponRank.Uncommon);
                    
                    case "RareWeapon":
                        return GetRandomWeaponByRank(Data.Weapons.WeaponRank.Rare);
                    
                    case "EpicWeapon":
                        return GetRandomWeaponByRank(Data.Weapons.WeaponRank.Epic);
                    
                    case "LegendaryWeapon":
                        return GetRandomWeaponByRank(Data.Weapons.WeaponRank.Legendary);
                    
                    case "MysticWeapon":
                        return GetRandomWeaponByRank(Data.Weapons.WeaponRank.Mystic);
                    
                    case "DevilWeapon":
                        // DevilWeapon maps to rank DarkLegend.
                        return GetRandomWeaponByRank(Data.Weapons.WeaponRank.DarkLegend);
                    
                    case "BadgeWeapon":
                        return GetRandomBadgeWeapon();
                    
                    default:
                        // Any other Spawner_ id is looked up directly; a throwing lookup, a
                        // disabled entry or a missing prefab gives null.
                        if (id.StartsWith("Spawner_"))
                        {
                            try
                            {
                                var spawnData = spawner.GetSpawnData(id);
                                if (spawnData.IsEnabled)
                                {
                                    return spawnData.Prefab?.GetComponent<NetworkIdentity>();
                                }
                            }
                            catch
                            {
                                return null;
                            }
                        }
                        return null;
                }
            }
            
            /// <summary>
            /// Uniform pick among enabled entries of the type that have a prefab; logs and returns
            /// null when none match.
            /// </summary>
            private static NetworkIdentity GetRandomSpawnerByType(BaseItemSpawner spawner, Data.SpawnerType type)
            {
                var candidates = spawner.SpawnDataArray
                    .Where(x => x.Type == type && x.IsEnabled && x.Prefab != null)
                    .ToArray();

                if (candidates.Length == 0)
                {
                    Debug.Log($"No candidates found for spawner type: {type}");
                    return null;
                }

                return candidates[UnityEngine.Random.Range(0, candidates.Length)].Prefab.GetComponent<NetworkIdentity>();
            }
            
            /// <summary>
            /// Same pick as by type, but the entries are matched by id prefix and nothing is logged
            /// when none match.
            /// </summary>
            private static NetworkIdentity GetRandomSpawnerByPrefix(BaseItemSpawner spawner, string prefix)
            {
                var candidates = spawner.SpawnDataArray
                    .Where(x => x.Id.StartsWith(prefix) && x.IsEnabled && x.Prefab != null)
                    .ToArray();

                if (candidates.Length == 0)
                {
                    return null;
                }

                return candidates[UnityEngine.Random.Range(0, candidates.Length)].Prefab.GetComponent<NetworkIdentity>();
            }
            
            /// <summary>
            /// Picks a random weapon of the rank, then looks up the item record under the same id
            /// to get its prefab. Gives null when no weapon has the rank or no item matches the id.
            /// </summary>
            private static NetworkIdentity GetRandomWeaponByRank(Data.Weapons.WeaponRank rank)
            {
                var candidates = Database.GetAll<Data.Weapons.Weapon>()
                    .Where(x => x.Rank == rank)
                    .ToArray();

                if (candidates.Length == 0)
                {
                    return null;
                }

                var weapon = candidates[UnityEngine.Random.Range(0, candidates.Length)];
                
                if (!Database.TrySearch(weapon.Id, out Data.Items.Item itemData))
                {
                    return null;
                }
                
                return itemData.Prefab.Value?.GetComponent<NetworkIdentity>();
            }
            
            /// <summary>
            /// Gathers the weapon-unlock upgrades among the upgraded badges, picks one at random
            /// and resolves its ItemId to a prefab.
            /// </summary>
            private static NetworkIdentity GetRandomBadgeWeapon()
            {
                if (!NetworkSingleton<BadgeHolder>.IsExist)
                {
                    return null;
                }
                
                var upgradedBadges = NetworkSingleton<BadgeHolder>.Instance.GetUpgradedBadges();
                
                var weaponUnlockUpgrades = new List<Badges.ItemBadge.WeaponUnlockUpgrade>();
                
                foreach (var badgeData in upgradedBadges)
                {
                    if (NetworkSingleton<BadgeHolder>.Instance.GetBadge(badgeData) is Badges.ItemBadge.WeaponUnlockUpgrade weaponUnlockUpgrade)
                    {
                        weaponUnlockUpgrades.Add(weaponUnlockUpgrade);
                    }
                }

                if (weaponUnlockUpgrades.Count == 0)
                {
                    return null;
                }

                var randomBadge = weaponUnlockUpgrades.RandomPick();
                
                if (!Database.TrySearch(randomBadge.ItemId, out Data.Items.Item itemData))
                {
                    return null;
                }
                
                return itemData.Prefab.Value?.GetComponent<NetworkIdentity>();
            }
        }
    }
}
