/*
 * Drives a floor's combat wave from the PlayableDirector timeline on the same object, and spawns
 * networked objects for it on the server. When the floor is ready it plays the director and raises
 * a combat start event, and the first stop of that director raises combat end. Wave details are
 * read straight from the timeline's tracks: the wave id comes from a DayTrack and is looked up in
 * the Database, and spawn totals are summed over spawn clips. Spawned objects come from
 * NetworkPoolManager, take their ping and summon types from the SpawnData, play a sound on every
 * client, and get the optional target handler once their identity is client-side.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Wave.Day;
using Wave.Spawn;
using Wave.SpawnPosition;
using Data.Waves;
using Tutorials;

namespace Floor
{
    [RequireComponent(typeof(PlayableDirector))]
    public abstract class BaseWaveResolver : UnderworldResolver, ISpawner, IFloorReady
    {
        [SerializeField] 
        protected GridSpawnZoneComponent gridSpawnZone;
        
        protected PlayableDirector Director;

        /// <summary>
        /// Reads Director, which is only set in Awake, so this and every other Director use rely on
        /// Awake having run.
        /// </summary>
        public bool IsPlaying => Director.state == UnityEngine.Playables.PlayState.Playing;

        protected virtual void Awake()
        {
            // Subclasses that override Awake must call base.Awake, or Director stays null.
            Director = GetComponent<PlayableDirector>();
        }
        
        public virtual void OnFloorReady()
        {
            StartWave();
        }

        private void StartWave()
        {
            // The handler removes itself on the first stop, so later Director.Play calls that
            // bypass StartWave raise no further combat end event.
            Director.stopped += OnDirectorStopped;
            Director.Play();
            GameEvent.Invoke(new InGameEvent.UnderworldEvent.OnCombatStartEvent());
        }

        private void OnDirectorStopped(PlayableDirector director)
        {
            // The stopped event hands over the director that stopped, so stops from any other
            // director are ignored.
            if (director != Director) 
                return;
            
            GameEvent.Invoke(new InGameEvent.UnderworldEvent.OnCombatEndEvent());
            Director.stopped -= OnDirectorStopped;
        }

        /// <summary>
        /// Rebuilt on every read by walking all tracks and clips of the current timeline, so
        /// callers should cache the result.
        /// </summary>
        public WaveInfo CurrentWaveInfo => GetWaveInfo(Director.playableAsset);

        private static WaveInfo GetWaveInfo(PlayableAsset playableAsset)
        {
            // A null asset also fails this pattern, so a director with no asset or a non-timeline
            // asset yields a default WaveInfo.
            if (playableAsset is not TimelineAsset timeLineAsset)
            {
                Debug.LogWarning("WaveData is null");
                return default;
            }

            // The pattern match skips Unity's overloaded null check, so this catches a destroyed
            // timeline asset.
            if (timeLineAsset == null)
            {
                Debug.LogWarning($"WaveData {timeLineAsset} is not exist");
                return default;
            }

            try
            {
                string waveName = GetWaveName(timeLineAsset);
                // With no DayTrack or no Database match, Data is null, Type falls back to Normal
                // and Name to "Unknown Wave".
                Data.Waves.Wave wave = waveName != null && Database.TrySearch<Data.Waves.Wave>(waveName, out var ret) ? ret : null;

                return new WaveInfo
                {
                    Name = waveName ?? "Unknown Wave",
                    Type = wave != null ? wave.Type : WaveType.Normal,
                    Data = wave,
                    TotalCount = GetTotalCount(timeLineAsset),
                    TotalManagerTypeCount = GetTotalCount(timeLineAsset, SummonType.Manager),
                    AdditionalRewordItems = new List<RewordItem>()
                };
            }
            catch (System.Exception exception)
            {
                // Any exception during name lookup or counting is logged and turns into a default
                // WaveInfo instead of propagating.
                Debug.LogException(exception);
                Debug.LogError($"WaveData {timeLineAsset} is not exist");
                return default;
            }
        }

        private static string GetWaveName(TimelineAsset timeLineAsset)
        {
            // Only the first DayTrack among the outputs counts; its waveId may itself be null.
            foreach (var binding in timeLineAsset.outputs)
            {
                if (binding.sourceObject is not TrackAsset trackAsset || trackAsset == null)
                    continue;

                if (trackAsset is DayTrack dayTrack)
                    return dayTrack.waveId;
            }

            return null;
        }

        /// <summary>
        /// Folds every SpawnPlayableAsset clip on every track through CountAllComponents, passing
        /// the running total along.
        /// </summary>
        private static int GetTotalCount(IPlayableAsset timeLineAsset, SummonType summonType = SummonType.All)
        {
            int totalCount = 0;

            foreach (var binding in timeLineAsset.outputs)
            {
                if (binding.sourceObject is not TrackAsset trackAsset || trackAsset == null)
                    continue;

                foreach (var clip in trackAsset.GetClips())
                {
                    if (clip.asset is not SpawnPlayableAsset spawnPlayableAsset || spawnPlayableAsset == null)
                        continue;

                    totalCount = CountAllComponents(summonType, spawnPlayableAsset, totalCount);
                }
            }

            return totalCount;
        }

        /// <summary>
        /// Returns the running total unchanged when a clip is skipped. Example: data.count 3 with a
        /// first prefab holding 2 NetworkIdentity components across itself and its children adds 6.
        /// </summary>
        private static int CountAllComponents(SummonType summonType, SpawnPlayableAsset spawnPlayableAsset, int totalCount)
        {
            // A clip counts only when the requested summonType has the clip's summon type as a
            // flag.
            if (spawnPlayableAsset == null || (
                    !summonType.HasFlagNonAlloc(spawnPlayableAsset.data.summonType)))
                return totalCount;

            var spawnCount = spawnPlayableAsset.data.count;

            if (spawnPlayableAsset.data.prefabs.Length == 0)
            {
                Debug.LogWarning(spawnPlayableAsset.name + " is not contain Prefab");
                return totalCount;
            }
            
            // Only prefabs[0] decides the per-spawn multiplier; further prefabs are not examined.
            if (spawnPlayableAsset.data.prefabs[0] == null)
            {
                Debug.LogError(spawnPlayableAsset.name + " is not contain Prefab");
                return totalCount;
            }

            var networkIdentities = spawnPlayableAsset.data.prefabs[0].GetComponentsInChildren<NetworkIdentity>();
            
            if (networkIdentities.Length == 0)
            {
                Debug.LogWarning(spawnPlayableAsset.data.prefabs[0].name + " is not contain NetworkIdentity");
                return totalCount;
            }
                
            spawnCount *= networkIdentities.Length;
            totalCount += spawnCount;
            return totalCount;
        }

        public GameObject SpawnObject(SpawnData data, Vector3 position)
        {
            if (!NetworkServer.active)
            {
                Debug.LogWarning("Try to Spawn Object on Client Side");
                return null;
            }

            // NaN or infinite x or y is rejected; z is not checked because it is overwritten next.
            if (float.IsInfinity(position.x) || float.IsInfinity(position.y) || float.IsNaN(position.x) || float.IsNaN(position.y))
            {
                Debug.LogError("Invalid spawn position");
                return null;
            }

            // Every spawn lands at z = -2 whatever z was passed in.
            position.z = -2;

            // Only a prefab with a NetworkIdentity on its root is spawned; otherwise the caller
            // receives null.
            if (!data.Prefab.GetComponent<NetworkIdentity>())
                return null;
            else
                return SpawnNetworkObject(data, position); 
        }

        private GameObject SpawnNetworkObject(SpawnData data, Vector3 position)
        {
            var spawnObject = NetworkPoolManager.Get(data.Prefab, position, Quaternion.identity, null);

            if (spawnObject.TryGetComponent(out IPingable pingable))
                pingable.PingType = data.PingType;

            if (spawnObject.TryGetComponent(out ISummonable summonable))
                summonable.SummonType = data.SummonType;

            // Sent as a ClientRpc, so the spawn sound plays on the clients rather than only on the
            // server.
            RpcPlaySpawnSound(position, data.Sound);

            // Fire-and-forget: the object is returned before the target handler has run.
            AwaitSpawnComplete().Forget();
            return spawnObject;

            async UniTask AwaitSpawnComplete()
            {
                var networkIdentity = spawnObject.GetComponent<NetworkIdentity>();

                // Polls every frame until the identity reports isClient, then passes the object
                // and its data to the optional TargetHandler.
                await UniTask.WaitUntil(() => networkIdentity.isClient);
                data.TargetHandler?.Handle(spawnObject, data);
            }
        }

        [ClientRpc]
        private void RpcPlaySpawnSound(Vector3 spawnPos, SoundEnum soundEnum)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                Volume = 1f, 
                MinDistance = 1f, 
                MaxDistance = 40,
                Position = spawnPos, 
                SoundEnum = soundEnum
            });
        }

        /// <summary>
        /// The meaning of the index is defined by gridSpawnZone, which must be assigned in the
        /// inspector.
        /// </summary>
        public Vector2 GetGridSpawnPosition(int position)
        {
            return gridSpawnZone.GetSpawnPosition(position);
        }
    }
}
