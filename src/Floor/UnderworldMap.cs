/*
 * Sets up a single underworld map: camera and world bounds on creation, floor-ready and
 * floor-resolve hooks on the Underworld singleton, and the doors that appear when the map is
 * resolved. When the Underworld raises FloorReady, the server calls each IFloorReady child once
 * and then fires the map-ready events locally and on clients. Resolve on the server picks a door
 * preset, fills it with fixed or weighted-random doors, places them in slots and marks one of them
 * as the timer door. When that door starts its chain, every other registered door is locked.
 */
using System;
using System.Collections.Generic;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;
using ZLinq;

namespace Floor
{
    [PrefabLabel("UnderworldMap")]
    public class UnderworldMap : NetworkBehaviour
    {
        public string mapId;

        public Transform playerSpawnPoint;

        public PlayableAsset playableAsset;

        public Collider2D worldBound;

        public Collider2D cameraBound;

        public SoundEnum bgm;
        public bool isBgmLoop = true;
        public SoundEnum ambientSFX;
        public SoundEnum resolveBgm;
        public MapCameraSetting cameraSetting;
        public UnderworldMapType MapType;

        [SerializeField]
        private UnderworldDoorSlot doorSlots;

        public UnityEvent OnMapReadyEvent = new UnityEvent();
        public UnityEvent RpcOnMapReadyEvent = new UnityEvent();
        public UnityEvent OnMapResolveEvent = new UnityEvent();

        private IFloorReady[] _floorReadyComponents = Array.Empty<IFloorReady>();

        private void Awake()
        {
            WorldBound.Collider2D = worldBound;
            Define.CinemachineCamera.SetConfiner(cameraBound);
            Define.CinemachineCamera.Teleport(cameraBound.bounds.center);
            Define.CinemachineCamera.CameraSetting = cameraSetting;

            // Includes inactive children. The array is emptied after the first OnFloorReady, so
            // these components are notified only once.
            _floorReadyComponents = GetComponentsInChildren<IFloorReady>(true);

            // OnDestroy removes these subscriptions, guarded by IsExist so teardown does not touch
            // a missing singleton.
            NetworkSingleton<Underworld>.Instance.FloorReadyEvent += OnFloorReady;
            NetworkSingleton<Underworld>.Instance.FloorResolveEvent += OnFloorResolve;
        }

        private void OnFloorResolve()
        {
            OnMapResolveEvent.Invoke();
        }

        private void OnEnable()
        {
            // Runs on every enable, so re-enabling the map reports the room as entered again.
            NetworkSingleton<Underworld>.Instance.UnderworldRatioController
                .Room.RoomEntered(Database.Search<Data.Underworld.Room>(mapId));
        }

        private void OnDestroy()
        {
            if (NetworkSingleton<Underworld>.IsExist)
            {
                NetworkSingleton<Underworld>.Instance.FloorReadyEvent -= OnFloorReady;
                NetworkSingleton<Underworld>.Instance.FloorResolveEvent -= OnFloorResolve;
            }
        }

        [ServerCallback]
        private void OnFloorReady()
        {
            if (!NetworkServer.active) return;
            if (this == null) return;
            foreach (var component in _floorReadyComponents)
            {
                // Each call is isolated, so a failing component is logged and the rest still run.
                try { component.OnFloorReady(); }
                catch (Exception e) { Debug.LogError($"[UnderWorldMap] Error calling OnFloorReady: {e}"); }
            }
            _floorReadyComponents = Array.Empty<IFloorReady>();

            OnMapReadyEvent.Invoke();
            // As a ClientRpc this fires RpcOnMapReadyEvent on clients, while OnMapReadyEvent fires
            // only here on the server.
            RpcOnMapReady();
        }

        [ClientRpc]
        private void RpcOnMapReady()
        {
            RpcOnMapReadyEvent.Invoke();
        }

        public virtual void ProductionFunc(int index)
        {
        }

        public virtual void ProductionFunc2()
        {
        }

        public void Resolve()
        {
            if (NetworkServer.active)
            {
                SummonDoor();
                OnServerResolve();
            }

            // Played on every peer that calls Resolve, unless resolveBgm is None.
            if (resolveBgm != SoundEnum.None)
            {
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                {
                    SoundEnum = resolveBgm,
                    AudioType = AudioType.BGM,
                    MinDistance = 1f,
                    MaxDistance = 20f,
                    Loop = true,
                    Volume = 1f,
                });
            }
        }

        [Server]
        private void OnServerResolve()
        {
            NetworkSingleton<Underworld>.Instance.OnFloorResolved();
        }

        [Server]
        private void SummonDoor()
        {
            Data.Underworld.DoorPresets data = GetDoorPresetData();

            // A null preset gives zero doors, and the loop does nothing.
            var doorPresetsCount = (data != null) ? data.DoorIds.Length : 0;

            var doors = new HashSet<Data.Underworld.Door>();

            NetworkSingleton<Underworld>.Instance.ClearDoors();

            // One index gets the timer. If the door at that index is skipped for missing data, no
            // door gets the timer.
            int timerDoor = UnityEngine.Random.Range(0, doorPresetsCount);

            for (int i = 0; i < doorPresetsCount; i++)
            {
                // A null id in the preset means a random door, chosen from the room's ratios and
                // excluding doors already placed this round.
                var door =
                    (data != null && data.DoorIds[i] != null)
                        ? Database.Search<Data.Underworld.Door>(data.DoorIds[i])
                        : GetNextDoorData(doors);

                if (door == null)
                {
                    Debug.LogWarning($"No door data found for map {mapId} at index {i}");
                    continue;
                }

                // The slot layout is chosen by door count, so a three-door preset uses layout 2
                // and its slots 0 to 2.
                var pos = doorSlots.doorSlots[doorPresetsCount - 1].slots[i].transform.position;

                var spawnedDoor = SummonDoorInternal(door, pos);

                if (timerDoor == i)
                {
                    spawnedDoor.PlayTimerOnUnlock = true;
                    spawnedDoor.OnSpawnChain += OnSpawnChain;
                }
                else
                {
                    spawnedDoor.PlayTimerOnUnlock = false;
                }

                doors.Add(door);
            }
        }

        private void OnSpawnChain(UnderworldDoor door)
        {
            // Unsubscribes itself so the locking runs once. The triggering door stays unlocked.
            door.OnSpawnChain -= OnSpawnChain;
            foreach (var underworldDoorConnection in NetworkSingleton<Underworld>.Instance.DoorItemEvents)
            {
                if (underworldDoorConnection == door) continue;
                underworldDoorConnection.SetLockDoor(true);
            }
        }

        private UnderworldDoor SummonDoorInternal(Data.Underworld.Door doorData, Vector3 doorPosition)
        {
            var doorObject = NetworkPoolManager.Get(doorData.Prefab.Value, doorPosition, Quaternion.identity);
            var doorEvent = doorObject.GetComponent<UnderworldDoor>();
            var room = Database.Search<Data.Underworld.Room>(mapId);
            // The door's time limit comes from the room entry whose id matches this map's mapId.
            doorEvent.SetTime(room.DoorLimitTime);
            NetworkSingleton<Underworld>.Instance.AddDoor(doorEvent);
            return doorEvent;
        }

        private Data.Underworld.Door GetNextDoorData(HashSet<Data.Underworld.Door> summonedDoorMap)
        {
            var doorRatioData = Database.Search<Data.Underworld.DoorRatioByRoom>(mapId);

            var filteredDoorRatioMap = doorRatioData.DoorRatios.Where(x =>
                !summonedDoorMap.Any(y => y.Id == x.Key)
            );

            var filteredDoorRatioMapAndLogic =
                NetworkSingleton<Underworld>.Instance.UnderworldRatioController.Door.Process(filteredDoorRatioMap);

            var totalWeight = filteredDoorRatioMapAndLogic.Sum(x => x.Value);
            // Integer Range excludes the maximum. With weights A=2 and B=3, a roll of 3 passes A
            // at a running sum of 2 and stops at B when the sum reaches 5. An empty or all-zero
            // set returns null.
            var randomValue = UnityEngine.Random.Range(0, totalWeight);
            var ratioAccumulator = 0;

            foreach (var item in filteredDoorRatioMapAndLogic)
            {
                ratioAccumulator += item.Value;
                if (randomValue < ratioAccumulator)
                {
                    return Database.Search<Data.Underworld.Door>(item.Key);
                }
            }

            return null;
        }

        private Data.Underworld.DoorPresets GetDoorPresetData()
        {
            var doorRatioData = Database.Search<Data.Underworld.DoorRatioByRoom>(mapId);

            var doorRatioMap = doorRatioData.DoorRatios;
            var totalWeight = doorRatioMap.Sum(x => x.Value);
            // Uses the same cumulative pick as GetNextDoorData, but each winning key is searched
            // as a DoorPresets id.
            var randomValue = UnityEngine.Random.Range(0, totalWeight);
            var ratioAccumulator = 0;

            foreach (var item in doorRatioMap)
            {
                ratioAccumulator += item.Value;
                if (randomValue < ratioAccumulator)
                {
                    return Database.Search<Data.Underworld.DoorPresets>(item.Key);
                }
            }

            return null;
        }
    }
}
