/*
 * Boss skill that fires a rotating pinwheel laser from one corner of the field while throwing a
 * series of shrinking polygon prisons around the target. The server picks the target and a corner
 * and sends both through RpcSetState. Every peer then waits briefly and runs the same movement and
 * laser sequence from that state. Each prison is one laser per polygon edge, laid out by
 * UpdatePrison around a temporary pivot. ShrinkPrison tweens each prison's radius and rotation and
 * then releases it. The main routine awaits the pinwheel and all prisons before the server stops
 * the skill.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using static LitMotion.LMotion;

namespace Prototype.Boss.LaserBoss.Skill.New
{
    public class LaserGeometricPrison2 : LaserBossSkill
    {
        [SerializeField] private LaserOrigin laserOriginPrefab;

        // 기하학적 감옥 관련 변수
        [SerializeField] private int vertexCount = 3;
        [SerializeField] private float initialRadius = 8f;
        [SerializeField] private float finalRadius = 3f;
        [SerializeField] private float duration = 7f;
        [SerializeField] private float rotationSpeed = 30f; // 축소 중에도 회전
        [SerializeField] private float delay = 2f; // 3개 연속 패턴 사이 딜레이
        [SerializeField] private int count = 3;

        // 풍차 관련 변수
        [SerializeField] private float pinwheelDuration = 6f;
        /// <summary>
        /// Base turn rate in degrees per second, set so the base rate covers 110 degrees over the
        /// pinwheel's run. With the default 6 seconds, that is about 18.3 degrees per second before
        /// the acceleration factor.
        /// </summary>
        private float PinwheelRotateSpeed => 110f / pinwheelDuration; // 초당 회전 각도
        [SerializeField] private float pinwheelPadding = 0.5f; // 가장자리에서 떨어뜨릴 거리

        // 선택된 모서리 (RPC로 동기화)
        private Entity _target;
        /// <summary>
        /// Index into the four WorldBound corners, 0 to 3 from the server's Random.Range(0, 4).
        /// </summary>
        private int _cornerIndex;

        private void Awake()
        {
        }

        [ClientRpc]
        private void RpcSetState(Entity target, int cornerIndex)
        {
            this._target = target;
            this._cornerIndex = cornerIndex;
        }

        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            // 타겟은 서버에서만 탐색
            if (NetworkServer.active)
            {
                var target = Boss.SearchTarget.Search(true);
                if (target == null)
                {
                    // Sending a null target makes clients also stop at the _target check after the
                    // wait.
                    RpcSetState(null, 0);
                    if (NetworkServer.active)
                    {
                        StopSkill();
                    }

                    return;
                }

                int cornerIndex = UnityEngine.Random.Range(0, 4);
                RpcSetState(target, cornerIndex);
            }


            // RPC 수신 대기
            await UniTask.Delay(200, cancellationToken: cancellationToken);

            // A peer with no target set by this point skips the whole sequence.
            if (this._target == null) return;

            // 필드의 WorldBound 모서리에서 선택
            var corners = new Vector2[4];
            WorldBound.GetVertices(0f, corners);
            var center = WorldBound.Center;

            // 각 모서리를 필드 방향으로 padding만큼 이동
            for (int i = 0; i < corners.Length; i++)
            {
                var toCenter = (corners[i] - center).normalized;
                // Each corner is pulled toward the field center by pinwheelPadding. For example, a
                // corner at (10, 6) with the center at the origin and padding 0.5 moves by about
                // (0.43, 0.26), to roughly (9.57, 5.74).
                corners[i] = corners[i] - toCenter * pinwheelPadding;
            }

            // 선택된 모서리에서 풍차 발사
            var selectedCorner = corners[_cornerIndex];

            var bossPos = selectedCorner;
            // The boss stays within x -7..7 and y -5..4, while the pinwheel is placed at the
            // unclamped corner.
            bossPos.x = Mathf.Clamp(bossPos.x, -7f, 7f);
            bossPos.y = Mathf.Clamp(bossPos.y, -5f, 4f);

            await MoveTo(bossPos, cancellationToken, 1f);

            Boss.animator.SetBool(AnimatorHash.IsAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Attack, 0, cancellationToken);

            // === 동시 실행: 풍차 + 기하학적 감옥 ===
            var pinwheelHandle = new LaserHandle(
                PoolManager.Get(laserOriginPrefab, transform),
                Boss.CurrentEntity);

            try
            {
                var pinwheelTransform = pinwheelHandle.Origin.transform;
                // Detaching keeps the pinwheel's world position, so it stays at the corner instead
                // of following the boss.
                pinwheelTransform.SetParent(null, true);
                pinwheelTransform.position = selectedCorner;

                // 필드 중앙을 향하는 방향으로 풍차 초기 회전
                var toCenter = (center - selectedCorner).normalized;
                float angle = Mathf.Atan2(toCenter.y, toCenter.x) * Mathf.Rad2Deg - 40; // 작은 창을 필드 중앙 방향으로
                pinwheelTransform.rotation = Quaternion.Euler(0f, 0f, angle);

                await pinwheelHandle.WarningAsync(cancellationToken);
                // TurnOn is not awaited, so rotation starts while the laser is still turning on.
                pinwheelHandle.TurnOnAsync(cancellationToken).Forget();

                var allShrinkTasks = new List<UniTask>();

                // The pinwheel task is awaited together with the prisons, so the skill lasts until
                // whichever finishes last.
                var pinwheelTask = RotatePinwheel(pinwheelHandle, cancellationToken);
                allShrinkTasks.Add(pinwheelTask);

                // 3개 연속 기하학적 감옥 발사
                for (int iteration = 0; iteration < count; iteration++)
                {
                    // 매번 타겟의 현재 위치를 가져옴
                    var targetPos = _target.CenterPos;

                    // 개별 감옥 핸들 생성
                    var handles = new LaserHandle[vertexCount];
                    var vertices = new Vector2[vertexCount];

                    // Each prison gets a throwaway pivot at the target's position at fire time.
                    // The prison follows this pivot, not the target, and ReleasePrison destroys
                    // it.
                    var dummyObject = new GameObject($"PrisonCenter_{iteration}");
                    var dummyTransform = dummyObject.transform;
                    dummyTransform.position = targetPos;

                    for (int i = 0; i < vertexCount; i++)
                    {
                        handles[i] = new LaserHandle(
                            PoolManager.Get(laserOriginPrefab),
                            Boss.CurrentEntity);
                    }

                    // 초기 위치 설정
                    UpdatePrison(initialRadius, 0f, dummyTransform, handles, vertices);

                    try
                    {
                        // Warning 동시 시작
                        var warningTasks = new UniTask[vertexCount];
                        for (int i = 0; i < vertexCount; i++)
                        {
                            warningTasks[i] = handles[i].WarningAsync(cancellationToken);
                        }

                        await UniTask.WhenAll(warningTasks);

                        // 레이저 활성화
                        var turnOnTasks = new UniTask[vertexCount];
                        for (int i = 0; i < vertexCount; i++)
                        {
                            turnOnTasks[i] = handles[i].TurnOnAsync(cancellationToken);
                        }

                        await UniTask.WhenAll(turnOnTasks);
                    }
                    catch
                    {
                        // If warning or turn-on fails or is cancelled, this prison's lasers and
                        // pivot are released here. ShrinkPrison, which would otherwise release
                        // them, has not started yet.
                        ReleasePrison(handles, dummyTransform);
                        throw;
                    }

                    // 축소하며 회전 (fire-and-forget)
                    var prisonData = new PrisonData
                    {
                        Handles = handles,
                        Vertices = vertices,
                        DummyTransform = dummyTransform
                    };

                    // ShrinkPrison starts running at once and the loop waits only the delay. A new
                    // prison can therefore be fired while earlier ones are still shrinking.
                    var shrinkTask = ShrinkPrison(prisonData, cancellationToken);
                    allShrinkTasks.Add(shrinkTask);

                    // 다음 패턴까지 딜레이 (마지막이 아니면)
                    if (iteration < count - 1)
                    {
                        await UniTask.WaitForSeconds(delay, cancellationToken: cancellationToken);
                    }
                }

                await UniTask.WhenAll(allShrinkTasks);
            }
            finally
            {
                // Runs on normal completion and on cancellation alike, so the pinwheel handle is
                // disposed even if a prison step throws.
                pinwheelHandle.Dispose();
            }

            if (NetworkServer.active)
            {
                StopSkill();
            }
        }

        // 풍차
        private async UniTask RotatePinwheel(LaserHandle pinwheelHandle, CancellationToken cancellationToken)
        {
            float elapsed = 0f;
            // Rotates one step per frame until pinwheelDuration of frame time has passed. Each
            // step is the frame delta times the base rate times the factor from
            // CalculateAcceleratedSpeed.
            while (elapsed < pinwheelDuration)
            {
                cancellationToken.ThrowIfCancellationRequested();

                float deltaTime = Time.deltaTime;
                elapsed += deltaTime;

                float accelerationFactor = CalculateAcceleratedSpeed(elapsed, pinwheelDuration, 0.5f);
                float angularVelocity = deltaTime * PinwheelRotateSpeed * accelerationFactor;
                pinwheelHandle.Origin.transform.Rotate(0, 0, angularVelocity); // Time.deltaTime 불필요
                await UniTask.Yield(cancellationToken);
            }

            // The laser gets 0.5 seconds to turn off before it is disposed, and the task completes
            // only after that.
            pinwheelHandle.TurnOffAsync().Forget();
            await UniTask.Delay(TimeSpan.FromSeconds(0.5), cancellationToken: cancellationToken);
            pinwheelHandle.Dispose();
        }

        // 축소하며 회전하는 감옥
        private async UniTask ShrinkPrison(PrisonData prison, CancellationToken cancellationToken)
        {
            // null 체크
            if (prison.DummyTransform == null || prison.Handles == null || prison.Vertices == null)
            {
                return;
            }

            Tween rotateTween = null;

            try
            {
                // The radius eases from initialRadius to finalRadius over duration, 8 to 3 in 7
                // seconds with the defaults. Each update reads the pivot's current z angle, so the
                // polygon turns with the DOTween rotation below.
                LMotion.Create(initialRadius, finalRadius, duration)
                    .WithEase(LitMotion.Ease.InOutSine)
                    .Bind(r => { UpdatePrison(r, prison.DummyTransform.eulerAngles.z, prison.DummyTransform, prison.Handles, prison.Vertices); })
                    .ToUniTask(cancellationToken)
                    .Forget();

                // 축소 동안 점진적으로 회전
                rotateTween = prison.DummyTransform
                    .DORotate(new Vector3(0, 0, rotationSpeed * duration), duration, RotateMode.LocalAxisAdd)
                    .SetEase(DG.Tweening.Ease.Linear);

                // Neither tween is awaited. This fixed wait of the same length decides when the
                // lasers turn off.
                await UniTask.WaitForSeconds(duration, cancellationToken: cancellationToken);

                // 감옥 제거
                var turnOffTasks = new UniTask[prison.Handles.Length];
                for (int i = 0; i < prison.Handles.Length; i++)
                {
                    turnOffTasks[i] = prison.Handles[i].TurnOffAsync();
                }

                await UniTask.WhenAll(turnOffTasks);
            }
            finally
            {
                // The rotation tween is stopped before its pivot is destroyed, on completion and
                // on cancellation alike.
                rotateTween?.Kill();
                ReleasePrison(prison.Handles, prison.DummyTransform);
            }
        }

        private static void ReleasePrison(LaserHandle[] handles, Transform pivot)
        {
            for (int i = 0; i < handles.Length; i++)
            {
                handles[i].Dispose();
            }

            if (pivot != null)
            {
                UnityEngine.Object.Destroy(pivot.gameObject);
            }
        }

        // 다각형 꼭짓점으로 레이저 위치 업데이트
        private void UpdatePrison(float radius, float rotation, Transform center, LaserHandle[] handles, Vector2[] vertices)
        {
            // 다각형 꼭짓점 계산 (회전 포함)
            for (int i = 0; i < vertexCount; i++)
            {
                // Vertices are spread evenly, starting from the rotation angle. With 3 vertices
                // and rotation 0, they sit at 0, 120 and 240 degrees around the pivot.
                float angle = (360f / vertexCount * i + rotation) * Mathf.Deg2Rad;
                vertices[i] = (Vector2)center.position + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }

            // 각 변의 레이저 업데이트
            for (int i = 0; i < vertexCount; i++)
            {
                var start = vertices[i];
                // Edge i runs from vertex i to the next one, and the last edge wraps back to
                // vertex 0, so each handle covers one side.
                var end = vertices[(i + 1) % vertexCount];
                var direction = end - start;

                handles[i].Origin.transform.SetPositionAndRotation(start, Quaternion.Euler(0, 0, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg));
                // Laser length is the side length. For a triangle of radius 8, each side is 2 × 8
                // × sin 60°, about 13.9, shrinking to about 5.2 at radius 3.
                handles[i].Origin.maxDistance = direction.magnitude;
            }
        }

        public override bool Weaved() => true;

        /// <summary>
        /// Holds one prison's edge handles, vertex buffer and pivot, so ShrinkPrison can update and
        /// release them together.
        /// </summary>
        private class PrisonData
        {
            public LaserHandle[] Handles;
            public Vector2[] Vertices;
            public Transform DummyTransform;
        }
    }
}
