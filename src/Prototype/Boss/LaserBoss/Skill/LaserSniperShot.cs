/*
 * Fires rounds of aimed lasers at randomly chosen living players. In each round the server picks
 * the targets and sends them through RpcSetState into _targets, and every peer then builds its own
 * lasers from that array. Each laser runs its warning, firing and optional turn-off in a
 * fire-and-forget local task. The main routine only paces the rounds and records every handle in a
 * pooled set, which is then used for the final turn-off and disposal.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;
using ZLinq;

namespace Prototype.Boss.LaserBoss.Skill
{
    /// <summary>
    /// 레이저보스의 스킬 중 하나, 저격 레이저. 무작위 플레이어를 겨냥한 후 발사됨.
    /// </summary>
    public sealed class LaserSniperShot : LaserBossSkill
    {
        [SerializeField] private float laserDuration = 3f;
        [SerializeField] private float warningTime = 2f;
        [SerializeField] private int maxTargetCount = 1; // 최대 타겟팅할 플레이어 수
        [SerializeField] private int laserCount = 3; // 발사할 레이저 개수
        [SerializeField] private float maxRotationSpeed = 60f;
        [SerializeField] private LaserOrigin laserOriginPrefab;
        // 끝까지 유지되는 방식인지
        [SerializeField] private bool laserLivesTillEnd;

        private Player[] _targets = Array.Empty<Player>();

        private void Awake()
        {
        }

        [ClientRpc]
        private void RpcSetState(Player[] targets)
        {
            _targets = targets;
        }

        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            await MoveToPositionType(cancellationToken);

            // 공격 상태 설정, 메인 루틴 진입
            Boss.animator.SetBool(AnimatorHash.IsAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(
                AnimatorHash.Attack, 0, cancellationToken);

            // Spawn Lasers
            using var handlesPool = CollectionPool<HashSet<LaserHandle>, LaserHandle>.Get(out var handles);

            try
            {
                for (var i = 0; i < laserCount; i++)
                {
                    if (NetworkServer.active)
                    {
                        // Shuffles the living players by sorting them on random keys, then keeps
                        // the first maxTargetCount. With fewer living players the array is
                        // shorter, and with none the round fires nothing.
                        var targets = PlayerManager.Players
                            .Select(x => x.Player)
                            .Where(x => x != null && !x.IsDead)
                            .OrderBy(_ => UnityEngine.Random.value)
                            .Take(maxTargetCount)
                            .ToArray();

                        RpcSetState(targets);
                    }

                    // Runs on the server and the clients alike, giving the targets sent just above
                    // time to land in _targets before it is read.
                    await UniTask.Delay(TimeSpan.FromSeconds(0.2f), false, PlayerLoopTiming.Update, cancellationToken);

                    foreach (var target in _targets)
                    {
                        // This local task is not awaited, so each target's laser runs alongside
                        // the others and on into later rounds. With laserLivesTillEnd set, a laser
                        // stays on until the shared cleanup after the loop.
                        async UniTaskVoid Logic()
                        {
                            var handle = new LaserHandle(PoolManager.Get(laserOriginPrefab, transform), Boss.CurrentEntity);
                            handle.LookAt(target.CenterPos);
                            handles.Add(handle);

                            await handle.WarningFollowAsync(target.Center, warningTime, maxRotationSpeed, cancellationToken);
                            await handle.TurnOnAsync(cancellationToken);

                            if (!laserLivesTillEnd)
                            {
                                await UniTask.Delay(
                                    TimeSpan.FromSeconds(laserDuration),
                                    cancellationToken: cancellationToken);
                                await handle.TurnOffAsync();
                            }
                        }

                        Logic().Forget();
                    }

                    // Paces the rounds: with warningTime 2, each round lasts 0.2 + 3 = 3.2 s,
                    // which leaves one second past the warning period before new targets are
                    // picked.
                    await UniTask.Delay(TimeSpan.FromSeconds(warningTime + 1), cancellationToken: cancellationToken);
                }

                await UniTask.Delay(TimeSpan.FromSeconds(laserDuration), cancellationToken: cancellationToken);

                foreach (var handle in handles)
                {
                    handle.TurnOffAsync().Forget();
                }

                await UniTask.Delay(TimeSpan.FromSeconds(0.2f), false, PlayerLoopTiming.Update, cancellationToken);

                // 이벤트 처리
                if (NetworkServer.active)
                {
                    StopSkill();
                }
            }
            finally
            {
                // Also runs on cancellation, so every laser created so far is disposed even if its
                // own task has not finished.
                foreach (var handle in handles)
                {
                    handle.Dispose();
                }
            }
        }

        public override bool Weaved() => true;
    }
}
