/*
 * Spawns monsters around the owner at random intervals during non-day phases. The evolution
 * mission is a stretch of time spent without attacking, kicking, smashing or landing a thrown
 * item. SetParameters builds a weighted list of monster ids from two ratio parameters. OnCmdApply
 * hooks the attack-related events, whose handlers reset the mission state, and then starts two
 * loops. The spawn loop is bound to TraitCancellationToken. The mission timer is bound to a token
 * source linked to object destruction, which OnCmdRemove cancels.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;

namespace Traits
{
    public class Conjuring : DarkTrait<float>
    {
        private readonly List<string> _monsterIdList = new List<string>();
        /// <summary>
        /// Fixed upper bound of the spawn ring. SpawnDistanceMin comes from data and is assumed to
        /// be below it.
        /// </summary>
        private const float SpawnDistanceMax = 2f;

        private float SpawnDistanceMin => Data.Params[0];
        private float SpawnRateMin => Data.Params[1];
        private float SpawnRateMax => Data.Params[2];

        private float MeleeRatio => Data.Params[3];
        private float BangRatio => Data.Params[4];

        private readonly string[] _monsterIds =
        {
            "Entity_MeleeMonster_03",
            "Entity_MiniMonster_32"
        };

        private static readonly LazyResource<ConjuringSpawner> Spawner =
            new LazyResource<ConjuringSpawner>("Network/Traits/Conjuring/ConjuringSpawner");

        private CancellationTokenSource _cts;

        public override void SetParameters(TraitInitializer traitInitializer, Data.Traits.Trait data)
        {
            base.SetParameters(traitInitializer, data);

            // The list is cleared first, so repeated calls rebuild it rather than append to it.
            _monsterIdList.Clear();

            // Each id is added once per whole step below its ratio. A ratio of 3 gives three
            // entries, and a fractional ratio such as 2.5 also gives three, since i takes the
            // values 0, 1 and 2. With ratios 3 and 1, the list holds four ids, three of them the
            // melee id.
            for (int i = 0; i < MeleeRatio; i++)
            {
                _monsterIdList.Add(_monsterIds[0]);
            }

            for (int i = 0; i < BangRatio; i++)
            {
                _monsterIdList.Add(_monsterIds[1]);
            }
        }

        private async UniTask SpawnTask()
        {
            while (!TraitCancellationToken.IsCancellationRequested)
            {
                // Each wait is drawn fresh between the min and max rates, in seconds. Cancellation
                // ends the wait and so the loop.
                await UniTask.WaitForSeconds(Random.Range(SpawnRateMin, SpawnRateMax),
                    cancellationToken: TraitCancellationToken);

                if (this.Player == null)
                {
                    return;
                }

                // When a DayCycleManager exists, a spawn happens only when the cycle is unpaused,
                // not Day and not changing state. Without a manager, the check never blocks
                // spawning.
                if (NetworkSingleton<DayCycleManager>.IsExist && !(!NetworkSingleton<DayCycleManager>.Instance.IsPaused &&
                                                                   NetworkSingleton<DayCycleManager>.Instance.DayCycleType !=
                                                                   DayCycleType.Day &&
                                                                   !NetworkSingleton<DayCycleManager>.Instance
                                                                       .IsChangingState))
                {
                    continue;
                }
                
                if (this.Player != null && this.Player.State.HasState(PlayerState.Production))
                {
                    continue;
                }
                
                // Spawn points lie on a random direction at a distance between SpawnDistanceMin
                // and 2 units from the owner's feet. For example, with a minimum of 1, a point is
                // 1 to 2 units away.
                var direction = Random.insideUnitCircle.normalized;
                var spawnPosition =
                    (Vector2) this.Player.PlayerFootTransform.position +
                    (Random.Range(SpawnDistanceMin, SpawnDistanceMax) * direction);

                var target = _monsterIdList.RandomPick();
                if (NetworkServer.active)
                {
                    // The spawner object is created only on the server, through the networked
                    // pool, and is told which monster id to spawn.
                    NetworkPoolManager
                        .Get(Spawner.Value, spawnPosition, Quaternion.identity)
                        .SetId(target);
                }
                
                this.TriggerActivateTraitServer();
            }
        }

        protected override float InitialState => 0f;

        protected override bool MissionObjective(float state)
        {
            return state >= EvolutionData.Params[0];
        }

        protected override void GetNormalizedMissionProgress(float state)
        {
            MissionProgress.Value = state / EvolutionData.Params[0];
        }

        protected override void OnCmdApply()
        {
            base.OnCmdApply();

            if (Player == null)
            {
                return;
            }

            Player.Attack.OnAttack += OnClientAttackPreProcess;
            Player.Kick.OnKickEvent += OnKickPreProcess;
            Player.Attack.OnSmashEvent += OnClientSmashPreProcess;
            Player.ItemHolder.OnThrowItemHitted += OnThrowItemHitted;

            // Any earlier timer source is cancelled and disposed before a new one replaces it.
            _cts?.Cancel();
            _cts?.Dispose();

            _cts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            SpawnTask().Forget();
            RunAsync(_cts.Token).Forget();
        }

        private void OnThrowItemHitted(object sender, ThrowItemHitEntityEventArgs e)
        {
            // A thrown item hitting an entity restarts the count, as does each of the attack hooks
            // below.
            MissionState = 0f;
        }

        /// <summary>
        /// Adds frame time only while the trait is permanent, so the mission state is seconds since
        /// the last attack-type action.
        /// </summary>
        private async UniTask RunAsync(CancellationToken token)
        {
            while (true)
            {
                if (token.IsCancellationRequested)
                {
                    break;
                }

                if (TraitType == TraitType.Permanent)
                {
                    MissionState += UnityEngine.Time.deltaTime;
                }

                await UniTask.Yield();
            }
        }

        private void OnClientSmashPreProcess()
        {
            MissionState = 0;
        }

        private void OnKickPreProcess(Vector3 vector)
        {
            MissionState = 0;
        }

        private void OnClientAttackPreProcess()
        {
            MissionState = 0;
        }

        protected override void OnCmdRemove()
        {
            base.OnCmdRemove();
            // The timer is cancelled before the null check, so it stops even when no player
            // remains to unhook.
            _cts?.Cancel();

            if (Player == null)
            {
                return;
            }

            Player.Attack.OnAttack -= OnClientAttackPreProcess;
            Player.Kick.OnKickEvent -= OnKickPreProcess;
            Player.Attack.OnSmashEvent -= OnClientSmashPreProcess;
            Player.ItemHolder.OnThrowItemHitted -= OnThrowItemHitted;
        }
    }
}
