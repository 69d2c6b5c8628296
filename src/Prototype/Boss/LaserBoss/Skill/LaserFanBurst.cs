using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.LaserBoss.Skill
{
    /// <summary>
    /// Fires laserCount beams fanned across arc degrees around the target direction, burstTimes
    /// times, while the boss stays in place.
    /// </summary>
    public sealed class LaserFanBurst : LaserBossSkill
    {
        [SerializeField] private int laserCount = 6;
        [SerializeField] private float arc = 180f; // deg
        [SerializeField] private int burstTimes = 3;
        [SerializeField] private float delayTime = .8f;
        [SerializeField] private LaserOrigin laserOriginPrefab;

        private void Awake()
        {
        }

        /// <summary>
        /// Every burst takes 0.5 warning + 0.3 on + 0.5 rest + delayTime seconds, so the defaults
        /// give 3 × 2.1 = 6.3 seconds after the attack state is entered.
        /// </summary>
        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            //이 스킬은 말그대로 본체가 한 지점에서 움직이지 않고, 레이저만 쏜다.
            //이 점에 있어서 다른 스킬과는 다른 점이다.

            await MoveToPositionType(cancellationToken); //지정된 위치 타입으로 이동

            Boss.animator.SetBool(AnimatorHash.IsAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Attack, 0, cancellationToken); //공격상태로 갈 때 까죠 기다린다.

            //레이저 핸들을 만든다.
            LaserHandle[] handles = new LaserHandle[laserCount];
            // The handles are reused across every burst and are turned off in reverse order in
            // finally, even on cancellation, so no beam stays lit; each goes back to the pool once
            // it has faded.
            try
            {
                //꺼놓은 상태로 레이저들을 생성한다.
                for (int i = 0; i < laserCount; i++)
                {
                    //핸들 생성하면서 꺼진 상태로 생성된다.
                    handles[i] = new LaserHandle(PoolManager.Get(laserOriginPrefab, transform), Boss.CurrentEntity);
                }

                for (int t = 0; t < burstTimes; t++)
                {
                    //초기 각도 셋팅 (중앙) // 플레이어의 기준으로 각도 계산하는 범위가 늘어났다.

                    float centerDeg = 0f;
                    // With no target the fan is centred on 0 degrees, the local +x axis.
                    if (Boss.SearchTarget.TargetEntity != null)
                    {
                        Vector2 dirToTarget =
                            (Boss.SearchTarget.TargetEntity.CenterPos - (Vector2)transform.position).normalized;
                        centerDeg = Mathf.Atan2(dirToTarget.y, dirToTarget.x) * Mathf.Rad2Deg;
                    }
                    //센터 기준으로 각 깔라주기
                    float startDeg = centerDeg - arc * 0.5f;
                    // Max(1, …) avoids dividing by zero when laserCount is 1; that single beam
                    // sits at startDeg. With the defaults, step = 180 / 5 = 36 degrees, so beams
                    // fall at center-90, -54, -18, 18, 54, 90.
                    float step = arc / Mathf.Max(1, laserCount - 1);
                    //레이저 핸들 별로 각을 정해줌 같은 각도에서 조금씩 간격을 두고 다른 각을 가짐
                    for (int i = 0; i < laserCount; i++)
                    {
                        float deg = startDeg + step * i;
                        handles[i].Origin.transform.localRotation = Quaternion.Euler(0, 0, deg);
                    }

                    // 3) 예고선 다 같이
                    for (int i = 0; i < handles.Length; i++)
                    {
                        handles[i].WarningAsync(cancellationToken).Forget();
                    }

                    // The 0.5 second warning is a fixed wait; it does not await WarningAsync, so
                    // the beams turn on on this timer.
                    await UniTask.WaitForSeconds(0.5f, cancellationToken: cancellationToken);

                    // 4) 공격 다 같이
                    for (int i = 0; i < handles.Length; i++)
                    {
                        handles[i].TurnOnAsync(cancellationToken).Forget();
                    }

                    await UniTask.WaitForSeconds(0.3f, cancellationToken: cancellationToken);

                    // 5) 턴 오프 다 같이
                    for (int i = 0; i < handles.Length; i++)
                    {
                        handles[i].TurnOffAsync().Forget();
                    }

                    // 6) 휴지
                    await UniTask.WaitForSeconds(0.5f, cancellationToken: cancellationToken);
                    await UniTask.WaitForSeconds(delayTime, cancellationToken: cancellationToken);
                }
            }
            finally
            {
                for (int i = handles.Length - 1; i >= 0; i--)
                {
                    handles[i].TurnOffAsync().ContinueWith(handles[i].Dispose).Forget();
                }
            }

            // Only the server ends the skill; clients run the same sequence but leave the state
            // change to the server.
            if (NetworkServer.active)
            {
                StopSkill();
            }
        }
    }
}
