/*
 * Plays a Timeline-driven monster wave and, on the server, tracks the living entities it spawns
 * plus enemies spawned elsewhere. Clients are told once when the wave has ended and all of those
 * are dead. StartWave subscribes to director and spawn events and has clients play the director.
 * SpawnObject, the ISpawner entry point, pulls objects from the network pool and tracks living
 * entities. When the director stops or pauses with the tracked set empty, or the last tracked
 * monster dies after that, a one-time cleared RPC fires, while clients animate a remaining-monster
 * counter in GoalUI starting from a total counted from the timeline's spawn clips.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using Data.Waves;
using DG.Tweening;
using CyvaVan.Data;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UI.Clock;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Timeline;
using Wave.SpawnPosition;
using Wave.Spawn;
using Wave.Day;
using System.Collections.Generic;
using LoopType = DG.Tweening.LoopType;

namespace Floor
{
    [RequireComponent(typeof(PlayableDirector))]
    public class WaveRunner : NetworkBehaviour, ISpawner
    {
        [SerializeField] protected GridSpawnZoneComponent gridSpawnZone;
        
        [Header("Monster Count UI")]
        [SerializeField] private Color goalCountColor = Color.white;
        [SerializeField] private Color monsterRemainingCountColor = Color.red;
        [SerializeField] private Color monsterClearCountColor = Color.green;
        [SerializeField] private bool showMonsterCountUI = true;

        [SerializeField] UnityEngine.Events.UnityEvent onRpcWaveStart = new();
        [SerializeField] UnityEngine.Events.UnityEvent onRpcWaveEnd = new();
        [SerializeField] UnityEngine.Events.UnityEvent onRpcMonsterCleared = new();

        private PlayableDirector Director;

        public bool IsPlaying => Director.state == UnityEngine.Playables.PlayState.Playing;
        /// <summary>
        /// The second term reads _directorStoppedServer and _trackedMonsters, which are only
        /// updated on the server, so on a client without a server this is effectively IsPlaying.
        /// </summary>
        public bool IsWaveActive => IsPlaying || (_directorStoppedServer && _trackedMonsters.Count > 0);

        /// <summary>
        /// Server-side set of entities whose deaths the wave waits for; as a set it holds an entity
        /// reported by both spawn paths only once.
        /// </summary>
        private readonly HashSet<LivingEntity> _trackedMonsters = new();

        /// <summary>
        /// Client-side UI counters: _remainingMonsterCount is the count from RPCs,
        /// _displayMonsterCount the animated value shown, _maxMonsterCount the top of the colour
        /// scale, and _beforeMonsterCount the last count that triggered a size pulse.
        /// </summary>
        private int _remainingMonsterCount;
        private int _displayMonsterCount;
        private int _maxMonsterCount;
        private int _beforeMonsterCount;
        private bool _isCounting;
        /// <summary>
        /// _directorStoppedServer marks the timeline as finished on the server; _clearedCalled
        /// limits the cleared RPC to once per StartWave.
        /// </summary>
        private bool _directorStoppedServer;
        private bool _clearedCalled;
        private MotionHandle _countMotionHandle;
        private Tween _sizeTween;

        protected virtual void Awake()
        {
            Director = GetComponent<PlayableDirector>();
        }

        private void OnDisable()
        {
            if (showMonsterCountUI)
            {
                CleanupMonsterCountTracking();
            }

            // Server-side handlers and death subscriptions are only released where they were made.
            if (NetworkServer.active)
            {
                CleanupServerTracking();
            }
        }

        private void CleanupServerTracking()
        {
            Director.stopped -= OnDirectorStopped;
            Director.paused -= OnDirectorStopped;
            GlobalEvent.OnSpawnedLivingEntityEvent -= OnExtraMonsterSpawned;

            // Detaches from each tracked monster so a pooled entity dying later does not call back
            // into this runner.
            foreach (var monster in _trackedMonsters)
            {
                if (monster != null)
                {
                    monster.OnServerDeadEvent -= OnTrackedMonsterDead;
                }
            }
            _trackedMonsters.Clear();
        }

        [Server]
        public void StartWave()
        {
            // Reset per wave so a new wave can end and clear again after an earlier one.
            _directorStoppedServer = false;
            _clearedCalled = false;
            
            // Clean up any existing subscriptions to prevent duplicates
            CleanupServerTracking();
            
            GlobalEvent.OnSpawnedLivingEntityEvent += OnExtraMonsterSpawned;
            // A pause is handled as the end of the timeline, the same as a stop.
            Director.stopped += OnDirectorStopped;
            Director.paused += OnDirectorStopped;

            // Computed on the server from the timeline clips and sent to clients, which start
            // their counter from this value rather than from live spawns.
            int initialCount = CurrentWaveInfo.TotalCount;
            RpcStartWave(initialCount);
        }

        [Server]
        public void StopWave()
        {
            // Unsubscribe to prevent callback from firing when we force stop
            Director.stopped -= OnDirectorStopped;
            Director.paused -= OnDirectorStopped;

            // The direct call below then runs the end-of-timeline logic exactly once, whether or
            // not the director was playing.
            Director.Stop();

            // Manually trigger the stopped event
            OnDirectorStopped(Director);
        }

        [Server]
        private void OnDirectorStopped(PlayableDirector director)
        {
            // Ignores events from any other director.
            if (director != Director)
            {
                return;
            }

            // Unsubscribe from both stopped and paused events
            Director.stopped -= OnDirectorStopped;
            Director.paused -= OnDirectorStopped;

            _directorStoppedServer = true;
            RpcOnDirectorStopped();

            // If nothing is tracked when the timeline ends, the wave clears now; otherwise
            // OnTrackedMonsterDead clears it when the last tracked monster dies.
            if (_trackedMonsters.Count <= 0)
            {
                TryNotifyMonsterCleared();
            }
        }

        [ClientRpc]
        private void RpcStartWave(int initialCount)
        {
            // Each client, the host included, plays the same timeline locally.
            Director.Play();
            onRpcWaveStart.Invoke();
            GameEvent.Invoke<InGameEvent.UnderworldEvent.OnCombatStartEvent>(new());

            if (showMonsterCountUI)
            {
                InitializeMonsterCountTracking(initialCount);
            }
        }

        [ClientRpc]
        private void RpcOnDirectorStopped()
        {
            onRpcWaveEnd.Invoke();
        }

        [ClientRpc]
        private void RpcOnMonsterCleared()
        {
            onRpcMonsterCleared.Invoke();
            GameEvent.Invoke<InGameEvent.UnderworldEvent.OnCombatEndEvent>(new());

            if (showMonsterCountUI)
            {
                // Resets the goal text once the wave is cleared.
                CleanupMonsterCountTracking();
            }
        }

        [Server]
        private void TryNotifyMonsterCleared()
        {
            // Both the director-stop path and the last-death path can reach this, and the flag
            // keeps the RPC to one per wave.
            if (_clearedCalled)
            {
                return;
            }

            _clearedCalled = true;
            RpcOnMonsterCleared();
        }

        public WaveInfo CurrentWaveInfo => GetWaveInfo(Director.playableAsset);

        private static WaveInfo GetWaveInfo(PlayableAsset playableAsset)
        {
            // Returns a default WaveInfo when the director holds no TimelineAsset.
            if (playableAsset is not TimelineAsset waveData)
            {
                Debug.LogWarning($"WaveData is null");
                return default;
            }

            // A destroyed Unity asset still passes the type pattern but compares equal to null
            // through Unity's overloaded ==.
            if (waveData == null)
            {
                Debug.LogWarning($"WaveData {waveData} is not exist");
                return default;
            }

            try
            {
                // With no DayTrack the name is null, so Name becomes "Unknown Wave" and Data stays
                // null with a default Type.
                string name = GetWaveName(waveData);
                Data.Waves.Wave wave = name != null && Database.TrySearch(name, out Data.Waves.Wave result) ? result : null;

                // TotalCount counts clips of all summon types; TotalManagerTypeCount counts only
                // clips whose summon type passes the Manager flag check.
                return new WaveInfo
                {
                    Name = name ?? "Unknown Wave",
                    Type = wave != null ? wave.Type : default,
                    Data = wave,
                    TotalCount = GetTotalCount(waveData, SummonType.All),
                    TotalManagerTypeCount = GetTotalCount(waveData, SummonType.Manager),
                    AdditionalRewordItems = new System.Collections.Generic.List<Tutorials.RewordItem>()
                };
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                Debug.LogError($"WaveData {waveData} is not exist");
                return default;
            }
        }

        private static string GetWaveName(TimelineAsset timeLineAsset)
        {
            foreach (PlayableBinding playableBinding in timeLineAsset.outputs)
            {
                if (playableBinding.sourceObject is not TrackAsset trackAsset) continue;

                // Only the first DayTrack's waveId is used.
                if (trackAsset is DayTrack dayTrack) return dayTrack.waveId;
            }

            return null;
        }

        private static int GetTotalCount(IPlayableAsset timeLineAsset, SummonType summonType = SummonType.All)
        {
            int totalCount = 0;

            foreach (PlayableBinding playableBinding in timeLineAsset.outputs)
            {
                if (playableBinding.sourceObject is not TrackAsset trackAsset) continue;

                foreach (var timelineClip in trackAsset.GetClips())
                {
                    if (timelineClip.asset is not SpawnPlayableAsset spawnPlayableAsset) continue;

                    // Accumulated across every spawn clip on every track.
                    totalCount = CountAllComponents(summonType, spawnPlayableAsset, totalCount);
                }
            }

            return totalCount;
        }

        private static int CountAllComponents(SummonType summonType, SpawnPlayableAsset spawnPlayableAsset,
            int totalCount)
        {
            // Clips whose summon type fails the requested flag check add nothing.
            if (spawnPlayableAsset == null ||
                !summonType.HasFlagNonAlloc(spawnPlayableAsset.data.summonType)) return totalCount;

            int count = spawnPlayableAsset.data.count;

            // Only the first prefab is inspected, and an empty array or a null first entry adds
            // nothing.
            if (spawnPlayableAsset.data.prefabs.Length == 0)
            {
                Debug.LogWarning(spawnPlayableAsset.name + " is not contain Prefab");
                return totalCount;
            }

            if (spawnPlayableAsset.data.prefabs[0] == null)
            {
                Debug.LogError(spawnPlayableAsset.name + " is not contain Prefab");
                return totalCount;
            }

            // The clip's count is multiplied by the number of LivingEntity components in that
            // prefab's hierarchy: count 5 with a prefab holding 2 adds 10.
            LivingEntity[] models = spawnPlayableAsset.data.prefabs[0].GetComponentsInChildren<LivingEntity>();
            if (models.Length == 0) return totalCount;

            count *= models.Length;

            totalCount += count;

            return totalCount;
        }

        public GameObject SpawnObject(SpawnData data, Vector3 position)
        {
            // Spawning runs only on the server, and clients get null.
            if (!NetworkServer.active)
            {
                Debug.LogWarning($"Try to Spawn Object on Client Side");
                return null;
            }

            // Only x and y are checked because z is overwritten right after.
            if (float.IsInfinity(position.x) || float.IsInfinity(position.y) ||
                float.IsNaN(position.x) || float.IsNaN(position.y))
            {
                Debug.LogError("Invalid spawn position");
                return null;
            }

            // Every spawned object is placed at depth -2.
            position.z = -2f;

            // Prefabs without a NetworkIdentity are not spawned and return null.
            if (data.Prefab.GetComponent<NetworkIdentity>())
            {
                return SpawnNetworkObject(data, position);
            }
            else
            {
                return null;
            }
        }

        private GameObject SpawnNetworkObject(SpawnData data, Vector3 position)
        {
            // Objects come from the network pool, so PingType and SummonType are set again on
            // every spawn.
            GameObject spawnObject = NetworkPoolManager.Get(data.Prefab, position, Quaternion.identity);
            if (spawnObject.TryGetComponent<IPingable>(out var iPingable))
            {
                iPingable.PingType = data.PingType;
            }

            if (spawnObject.TryGetComponent<ISummonable>(out var iSummonable))
            {
                iSummonable.SummonType = data.SummonType;
            }

            // Every spawned LivingEntity is tracked regardless of team; unlike
            // OnExtraMonsterSpawned, no RpcAddMonsterCount is sent, as clients start from
            // TotalCount.
            if (NetworkServer.active &&
                spawnObject.TryGetComponent<LivingEntity>(out var entity))
            {
                _trackedMonsters.Add(entity);
                entity.OnServerDeadEvent += OnTrackedMonsterDead;
            }

            // The sound plays on every client at the spawn position.
            RpcPlaySpawnSound(position, data.Sound);

            // Not awaited: SpawnObject returns before the target handler runs.
            SyncNetworkSpawn().Forget();

            return spawnObject;

            async UniTask SyncNetworkSpawn()
            {
                var networkIdentity = spawnObject.GetComponent<NetworkIdentity>();

                // Hands the object to TargetHandler, if any, only once the identity reports
                // isClient.
                await UniTask.WaitUntil(() => networkIdentity.isClient);

                data.TargetHandler?.Handle(spawnObject, data);
            }
        }

        [Server]
        private void OnExtraMonsterSpawned(LivingEntity entity)
        {
            // Only entities on the enemy team that also carry the Enemy entity flag are added.
            if (entity.Team != TeamType.Enemy) return;
            if (!entity.EntityType.HasAnyFlag(EntityType.Enemy)) return;
            // Add returns false for an entity already in the set, such as one tracked by
            // SpawnNetworkObject, so it is neither subscribed nor counted twice.
            if (!_trackedMonsters.Add(entity)) return;

            entity.OnServerDeadEvent += OnTrackedMonsterDead;
            RpcAddMonsterCount(1);
        }

        [Server]
        private void OnTrackedMonsterDead(AttackEvent attackEvent)
        {
            // Deaths of untracked entities, or a repeated death event for one already removed,
            // return here without changing counts.
            if (attackEvent.target is not LivingEntity entity) return;
            if (!_trackedMonsters.Remove(entity)) return;

            entity.OnServerDeadEvent -= OnTrackedMonsterDead;
            RpcRemoveMonsterCount(1);

            // The last death clears the wave only once the timeline has also stopped.
            if (_trackedMonsters.Count <= 0 && _directorStoppedServer)
            {
                TryNotifyMonsterCleared();
            }
        }

        [ClientRpc]
        private void RpcAddMonsterCount(int amount)
        {
            if (!showMonsterCountUI) return;

            _remainingMonsterCount += amount;
            // Raising the max keeps the count no higher than the top of the colour scale when
            // extra monsters push it past the starting total.
            if (_remainingMonsterCount > _maxMonsterCount)
            {
                _maxMonsterCount = _remainingMonsterCount;
            }

            OnMonsterCountChanged(_remainingMonsterCount);
        }

        [ClientRpc]
        private void RpcRemoveMonsterCount(int amount)
        {
            if (!showMonsterCountUI) return;

            _remainingMonsterCount -= amount;
            OnMonsterCountChanged(_remainingMonsterCount);
        }

        [ClientRpc]
        private void RpcPlaySpawnSound(Vector3 spawnPos, SoundEnum soundEnum)
        {
            SoundManager.Instance.PlaySound(new SoundData
            {
                Volume = 1f,
                MinDistance = 1f,
                MaxDistance = 40f,
                Position = spawnPos,
                SoundEnum = soundEnum
            });
        }

        public Vector2 GetGridSpawnPosition(int position)
        {
            return gridSpawnZone.GetSpawnPosition(position);
        }

        private void InitializeMonsterCountTracking(int initialCount)
        {
            _remainingMonsterCount = initialCount;
            // At least 1, even when the timeline counts no spawns.
            _maxMonsterCount = Mathf.Max(initialCount, 1);
            _displayMonsterCount = initialCount;
            _beforeMonsterCount = initialCount;
            _isCounting = false;

            // Shows the starting total in goalCountColor; the first animated update switches to
            // the remaining-to-clear colour scale.
            ShowGoalTextWithColor("UI_GoalKillAll", initialCount);
        }

        private void CleanupMonsterCountTracking()
        {
            if (_countMotionHandle.IsActive())
            {
                _countMotionHandle.Cancel();
            }

            if (_sizeTween != null && _sizeTween.IsActive())
            {
                _sizeTween.Kill();
            }

            // An empty key with count 0 shows "0".
            ShowGoalTextWithColor("", 0);
        }

        private void OnMonsterCountChanged(int monsterCount)
        {
            // Cancelling first makes the new motion start from the value currently shown, instead
            // of two motions writing to the text.
            if (_countMotionHandle.IsActive())
            {
                _countMotionHandle.Cancel();
            }

            // Stays true until the 0.5 s motion completes, which suppresses the size pulse in
            // UpdateGoalTextWithEffects.
            _isCounting = true;

            _countMotionHandle = LMotion.Create(_displayMonsterCount, monsterCount, 0.5f)
                .WithEase(LitMotion.Ease.OutQuad)
                .WithOnComplete(() => _isCounting = false)
                .Bind(this, (value, state) =>
                {
                    // Storing each frame's value lets a later change continue from what is on
                    // screen.
                    _displayMonsterCount = value;
                    state.UpdateGoalTextWithEffects(value);
                });
        }

        private void UpdateGoalTextWithEffects(int entityCount)
        {
            // A count of zero or below blanks the text rather than showing a number.
            if (entityCount <= 0)
            {
                ShowGoalTextWithColor("", 0);
                return;
            }

            string entityCountText = entityCount.ToString();
            // Blends from the remaining colour at _maxMonsterCount to the clear colour at 10 left:
            // with max 30 and 20 left, ratio is 1 - 10/20 = 0.5, halfway between; at 10 or fewer
            // the clear colour is used outright.
            float colorRatio = 1f - (entityCount - 10f) / (_maxMonsterCount - 10);
            if (entityCount <= 10)
            {
                colorRatio = 1f;
            }

            Color targetColor = Color.Lerp(monsterRemainingCountColor, monsterClearCountColor, colorRatio);

            // Pulses the goal target once per new value at or below 10, and only after the count
            // animation has finished.
            if (!_isCounting && entityCount <= 10 && _beforeMonsterCount != entityCount)
            {
                _beforeMonsterCount = entityCount;

                if (GoalUI.Instance.GoalTarget != null)
                {
                    // A pulse already playing is not restarted; each pulse scales to 2 over 0.2 s
                    // and yoyos back once.
                    if (_sizeTween == null || !_sizeTween.IsActive())
                    {
                        _sizeTween = GoalUI.Instance.GoalTarget.transform
                            .DOScale(2f, 0.2f)
                            .SetLoops(2, LoopType.Yoyo)
                            .SetEase(DG.Tweening.Ease.InQuad);
                    }
                }
            }

            // Wraps the number in a rich-text colour tag, so Color.green gives <color=#00FF00>.
            string coloredText = $"<color=#{ToHex(targetColor)}>{entityCountText}</color>";
            GoalUI.Instance.ShowGoalText("UI_GoalKillAll", coloredText);
        }

        private void ShowGoalTextWithColor(string text, int count)
        {
            // Does nothing when GoalUI is not present.
            if (!GoalUI.IsExist) return;

            if (count > 0)
            {
                string coloredCount = $"<color=#{ToHex(goalCountColor)}>{count}</color>";
                GoalUI.Instance.ShowGoalText(text, coloredCount);
            }
            else
            {
                GoalUI.Instance.ShowGoalText(text, "0");
            }
        }

        private static string ToHex(Color color)
        {
            // Each channel is scaled to 0–255, truncated and written as two uppercase hex digits,
            // with alpha dropped, so white gives FFFFFF.
            return $"{(int)(color.r * 255):X2}{(int)(color.g * 255):X2}{(int)(color.b * 255):X2}";
        }
    }
}
