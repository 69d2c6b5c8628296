/*
 * Holds the scene-wide state of an underworld run: the current floor number, the active map,
 * per-floor data and the doors of the current floor. Awake loads the floor data sorted by number
 * and initializes the ratio controller. Initialize then starts the item spawner on the server and
 * flags the world as underworld. Each ChangeMap advances the floor and switches ambient and
 * background audio. ClearObjects releases the registered pooled network objects on the server and
 * destroys the registered plain objects on every peer.
 */
using System;
using System.Collections.Generic;

using Cysharp.Threading.Tasks;

using CyvaVan.Data;

using Mirror;

using R3;

using ZLinq;

using Data.Underworld;

using UnityEngine;

namespace Floor
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class Underworld : NetworkSingleton<Underworld>
    {
        [SerializeField]
        private UnderworldItemSpawner underworldItemSpawnerPrefab;
        
        private readonly ReactiveProperty<uint> _currentFloor = new (0u);
        public ReadOnlyReactiveProperty<uint> CurrentFloor => _currentFloor;
        
        private readonly ReactiveProperty<UnderworldMap> _currentMap = new (null);
        public ReadOnlyReactiveProperty<UnderworldMap> CurrentMap => _currentMap;
        
        public UnderworldRatioController UnderworldRatioController { get; private set; } =
            new UnderworldRatioController();
        
        /// <summary>
        /// Boss levels keyed by boss id, filled on first request by CalculateBossLevel.
        /// </summary>
        private readonly Dictionary<string, uint> _bossLevelCount = new Dictionary<string, uint>();
        
        private Data.Underworld.Floor[] _floorInfos = Array.Empty<Data.Underworld.Floor>();
        /// <summary>
        /// Floor n reads entry n-1. Past the end of the table the last entry is reused, so with
        /// three entries floor 5 gets the third.
        /// </summary>
        public Data.Underworld.Floor CurrentFloorInfo =>
            CurrentFloor.CurrentValue <= _floorInfos.Length ? _floorInfos[CurrentFloor.CurrentValue - 1] : _floorInfos.Last();
        
        private readonly ReactiveProperty<bool> _isUnderworld = new (false);
        public ReadOnlyReactiveProperty<bool> IsUnderworld => _isUnderworld;
        
        public event Action FloorReadyEvent;
        public Action FloorResolveEvent;
        
        private readonly List<UnderworldDoor> _doorItemEvents = new ();
        public List<UnderworldDoor> DoorItemEvents => _doorItemEvents;

        /// <summary>
        /// Registries of spawned objects to clear between floors. The register methods ignore
        /// duplicates.
        /// </summary>
        private List<NetworkIdentity> _registeredNetworkObject = new List<NetworkIdentity>();
        private List<GameObject> _registeredObject = new List<GameObject>();
        
        private SoundObject _ambientSoundObject;

        public void RegisterNetworkObject(NetworkIdentity networkIdentity)
        {
            if (!_registeredNetworkObject.Contains(networkIdentity))
            {
                _registeredNetworkObject.Add(networkIdentity);
            }
        }

        public void UnregisterNetworkObject(NetworkIdentity networkIdentity)
        {
            if (_registeredNetworkObject.Contains(networkIdentity))
            {
                _registeredNetworkObject.Remove(networkIdentity);
            }
        }

        public void RegisterObject(GameObject gObject)
        {
            if (!_registeredObject.Contains(gObject))
            {
                _registeredObject.Add(gObject);
            }
        }

        public void UnregisterObject(GameObject gObject)
        {
            if (_registeredObject.Contains(gObject))
            {
                _registeredObject.Remove(gObject);
            }
        }

        [ServerCallback]
        private void ReleaseAllNetworkObjects()
        {
            // Iterates over a copy and clears the registry first, so changes to the list during
            // release cannot break the loop.
            List<NetworkIdentity> objectsToRelease = new List<NetworkIdentity>(_registeredNetworkObject);
            _registeredNetworkObject.Clear();

            foreach (NetworkIdentity netObj in objectsToRelease)
            {
                if (netObj == null) continue;
                NetworkPoolManager.Release(netObj);
            }
        }
        
        [ClientRpc]
        private void RpcReleaseAllObjects()
        {
            // The host already ran ReleaseAllObjects in ClearObjects, so only pure clients act
            // here.
            if (NetworkServer.active) return;
            
            ReleaseAllObjects();
        }
        
        private void ReleaseAllObjects()
        {
            List<GameObject> objectsToRelease = new List<GameObject>(_registeredObject);
            foreach (var obj in objectsToRelease)
            {
                if(obj != null)
                    Destroy(obj);
            }
            _registeredObject.Clear();
        }

        protected override void Awake()
        {
            base.Awake();
            InitializeFloorInfos();
            UnderworldRatioController.Initialize();
        }

        public void Initialize(BaseItemSpawner.SpawnData[] spawnerData)
        {
            if (NetworkServer.active)
            {
                // Only the server spawns the item spawner. The spawn data is assigned before
                // Initialize is called on it.
                var itemSpawner = NetworkPoolManager.Get(
                    underworldItemSpawnerPrefab,
                    Vector3.zero,
                    Quaternion.identity
                );

                itemSpawner.SpawnDataArray = spawnerData;
                itemSpawner.Initialize(this);
            }

            if (Define.CinemachineCamera)
            {
                Define.CinemachineCamera.OrthographicSizeValue.LocalCalculatedValue.BaseValue = 4f;
            }

            // Set on every peer that calls Initialize, not only on the server.
            _isUnderworld.Value = true;
        }

        private void InitializeFloorInfos()
        {
            _floorInfos = Database
                .GetAll<Data.Underworld.Floor>()
                .OrderBy(x =>
                    {
                        if (!int.TryParse(x.FloorNumber, out var val))
                        {
                            throw new FormatException($"Invalid floor number: {x.FloorNumber}");
                        }
                        return val;
                    }
                )
                .ToArray();
        }

        public void ClearObjects()
        {
            // Releases the server-side pooled objects first, then destroys local objects, then
            // tells clients to destroy theirs.
            ReleaseAllNetworkObjects();
            ReleaseAllObjects();
            RpcReleaseAllObjects();
        }

        public void SetFloor(int floorNumber)
        {
            _currentFloor.Value = (uint)floorNumber;
        }
        
        public void ChangeMap(UnderworldMap map)
        {
            // The floor is incremented before the map is published, so CurrentMap subscribers
            // already see the new floor number.
            ++_currentFloor.Value;
            _currentMap.Value = map;

            if (NetworkServer.active)
            {
                StatisticCollector.Collect("floorEntered", new { floor = map.mapId });
            }

            // Stops the previous ambient loop before starting the new one, so only one ambient
            // loop is tracked at a time.
            if (_ambientSoundObject != null)
            {
                _ambientSoundObject.StopSound(true, 0.5f);
            }

            _ambientSoundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                AudioType = AudioType.Ambient,
                SoundEnum = map.ambientSFX,
                Loop = true,
                Volume = 1f,
            });

            // Play map-specific BGM
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                AudioType = AudioType.BGM,
                SoundEnum = map.bgm,
                MinDistance = 0f,
                MaxDistance = 20f,
                Loop = map.isBgmLoop,
                Volume = 1
            });
        }

        public void FloorReady()
        {
            // Unity's destroyed-object check skips invoking listeners once this component has been
            // destroyed.
            if (!this) return;
            FloorReadyEvent?.Invoke();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            UnderworldRatioController.Dispose();
        }

        public void ClearDoors()
        {
            _doorItemEvents.Clear();
        }

        public void AddDoor(UnderworldDoor doorItemEvent)
        {
            _doorItemEvents.Add(doorItemEvent);
        }

        public void RemoveDoor(UnderworldDoor doorItemEvent)
        {
            _doorItemEvents.Remove(doorItemEvent);
        }

        public void OnFloorResolved()
        {
            FloorResolveEvent?.Invoke();
        }

        /// <summary>
        /// Boss level is 1 plus one level per five floors reached.
        /// The first resolve for each bossId locks in its level; afterwards always returns the locked value.
        /// </summary>
        public uint CalculateBossLevel(string bossId)
        {
            if (_bossLevelCount.TryGetValue(bossId, out var cached))
                return cached;
            // Integer division: floors 0 to 4 give level 1, floors 5 to 9 give level 2, and floor
            // 12 gives 12 / 5 = 2, so level 3.
            uint blocksElapsed = this.CurrentFloor.CurrentValue / 5u;
            uint result = 1u + blocksElapsed;
            _bossLevelCount[bossId] = result;
            return result;
        }
    }
}
