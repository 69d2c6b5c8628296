/*
 * Spreads count spawns over a Timeline clip so that spawn k (zero-based) is due once clip time
 * reaches k × duration / count. OnGraphStart caches the PlayableDirector and clears the counters,
 * and OnBehaviourPlay initializes the spawn handler and catches up on spawns already due.
 * ProcessFrame spawns any that become due each frame, and OnBehaviourPause at clip end spawns the
 * rest and clears the counters. A clip shorter than 0.4 seconds spawns everything at once on play.
 * Each spawn picks a prefab, fills a SpawnData and hands it to spawnHandler, which chooses the
 * position.
 */
using System;
using UnityEngine;
using UnityEngine.Playables;
using Wave.SpawnPosition;
using SpawnHandler = Wave.SpawnPosition.SpawnHandler;

namespace Wave.Spawn
{
    [Serializable]
    public class SpawnPlayableBehaviour : PlayableBehaviour
    {
        /// <summary>
        /// SerializeReference lets the inspector hold any SpawnHandler subclass here, and Circle is
        /// the default.
        /// </summary>
        [SerializeReference]
        public SpawnHandler spawnHandler = new Wave.SpawnPosition.Shape.Circle();

        [SerializeReference]
        public Wave.TargetSelector.TargetHandler targetHandler = new TargetSelector.None();
        
        public int count = 10;
    
        public bool isRandomPrefab;

        public GameObject[] prefabs;
        public PingType pingType = PingType.None;
        public SummonType summonType = SummonType.Manager;

        public SoundEnum sound;
        private uint group;
        private float playerDetectRange = 5f;
        private float toStopDelay;
        private float stopDuration;
        
        private PlayableDirector _director;

        // 이 타임라인(인스턴스)에서 지금까지 스폰한 개수
        private int _monstersSpawned;
        /// <summary>
        /// This is the highest spawn count reached, and SpawnEntity checks it against count as a
        /// hard cap.
        /// </summary>
        private int _spawnedUpToIndex;
    
        public override void OnGraphStart(Playable playable)
        {
            // The resolver is the PlayableDirector when a director plays the graph; otherwise this
            // is null and SpawnEntity refuses every spawn.
            _director = playable.GetGraph().GetResolver() as PlayableDirector;
            ResetState();
        }

        public override void OnBehaviourPlay(Playable playable, FrameData info)
        {
            // Initialize runs before any spawn, so grouped handlers choose their slot once per
            // clip play.
            spawnHandler?.Initialize();

            var currentTime = playable.GetTime();
            // For example, with a duration of 5 and a count of 10 the interval is 0.5, so at time
            // 1.2 spawns 0, 1 and 2 (due at 0, 0.5 and 1.0) are all caught up here.
            var interval = playable.GetDuration() / count;

            // Short clips keep looping until count is reached; the break stops the loop whenever
            // SpawnEntity refuses, for example outside play mode.
            while (IsSpawnFrame(currentTime, interval) || 
                   (playable.GetDuration() < 0.4 && _monstersSpawned < count))
            {
                if (!SpawnEntity())
                {
                    break;
                }
            }
        }

        public override void OnBehaviourPause(Playable playable, FrameData info)
        {
            // A pause with zero delta time returns without spawning or resetting.
            if (info.deltaTime == 0)
            {
                return;
            }

            // Only a pause at or past the clip end flushes the remaining spawns and resets, so the
            // next play of the clip starts again from zero.
            if (playable.GetTime() >= playable.GetDuration())
            {
                while (_monstersSpawned < count && SpawnEntity()) ;
                ResetState();
            }
        }

        public override void OnGraphStop(Playable playable)
        {
            ResetState();
        }

        public override void ProcessFrame(Playable playable, FrameData info, object playerData)
        {
            // Clips this short were fully spawned in OnBehaviourPlay.
            if (playable.GetDuration() < 0.4) return;
        
            var currentTime = playable.GetTime();
            var interval = playable.GetDuration() / count;
            while (IsSpawnFrame(currentTime, interval) && SpawnEntity()) ;
        }

        private bool SpawnEntity()
        {
            if (!Application.isPlaying)
            {
                return false;
            }

            // Spawning happens only while the director is actually playing, not while it is paused
            // or being scrubbed.
            if (_director == null || _director.state != UnityEngine.Playables.PlayState.Playing)
            {
                return false;
            }
            
            if (_spawnedUpToIndex >= count)
            {
                Debug.LogWarning($"[SpawnBehaviour] SpawnEntity BLOCKED (hard cap reached) | spawnedUpToIndex={_spawnedUpToIndex} >= count={count}");
                return false;
            }

            _monstersSpawned++;
            // Taking the maximum means the cap value never goes down between resets.
            _spawnedUpToIndex = Math.Max(_spawnedUpToIndex, _monstersSpawned);

            // A random prefab index is uniform over the whole array, because the int form of
            // Random.Range excludes its upper bound.
            var prefab = isRandomPrefab ? prefabs[UnityEngine.Random.Range(0, prefabs.Length)] : prefabs[0];
            
            // CurrentCount is zero-based because the counter has already been incremented.
            spawnHandler.Spawn(new SpawnData
            {
                Spawner = _director.GetComponent<ISpawner>(),
                TotalCount = count,
                CurrentCount = _monstersSpawned - 1,
                Prefab = prefab,
                Sound = sound,
                PingType = pingType,
                SummonType = summonType,
                Group = new GroupData(group),
                ToStopDelay = toStopDelay,
                StopDuration = stopDuration,
                PlayerDetectRange = playerDetectRange,
                TargetHandler = targetHandler
            });

            return true;
        }
        
        public bool IsSpawnFrame(double currentTime, double interval)
        {
            var maxSpawned = Math.Max(_monstersSpawned, _spawnedUpToIndex);

            // The first spawn is due at any non-negative time, even when the interval is not yet
            // reached.
            if (maxSpawned == 0 && currentTime >= 0)
            {
                return true;
            }

            // Spawn n is due when the time reaches interval × n, and none is due once count is
            // met.
            return maxSpawned < count && currentTime >= interval * maxSpawned;   
        }

        private void ResetState()
        {
            _monstersSpawned = 0;
            _spawnedUpToIndex = 0;
        }
    }
}
