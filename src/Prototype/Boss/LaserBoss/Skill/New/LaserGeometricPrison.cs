/*
 * Traps a target inside shrinking, spinning laser polygons. The server picks the target and sends
 * it through RpcSetState, and each peer then builds count prisons one after another, each centred
 * where the target stood when that prison was made. A prison is a pivot object plus one laser per
 * polygon edge, and UpdatePrison lays the lasers along the edges, first at full size and then on
 * every step of the shrink. ShrinkPrison runs each prison's shrink, rotation, turn-off and
 * release, and the main routine waits for all of them before the server ends the skill.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LitMotion;
using LitMotion.Adapters;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.LaserBoss.Skill.New
{
    public class LaserGeometricPrison : LaserBossSkill
    {
        [SerializeField] private int vertexCount = 3;
        [SerializeField] private float initialRadius = 8f;
        [SerializeField] private float finalRadius = 3f;
        [SerializeField] private float duration = 7f;
        [SerializeField] private float rotationSpeed = 30f;
        [SerializeField] private float delay = 2f;
        [SerializeField] private int count = 3;
        [SerializeField] private LaserOrigin laserOriginPrefab;

        /// <summary>
        /// Set on every peer by RpcSetState. A null value makes LaserRpcSkill return before any
        /// prison is built.
        /// </summary>
        private Entity _target;

        private void Awake()
        {
        }

        [ClientRpc]
        private void RpcSetState(Entity target)
        {
            _target = target;
        }

        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            await MoveToPositionType(cancellationToken);

            // 공격 상태 설정, 메인 루틴 진입
            Boss.animator.SetBool(AnimatorHash.IsAttacking, true);
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(
                AnimatorHash.Attack, 0, cancellationToken);

            // Spawn Lasers
            if (NetworkServer.active)
            {
                // Target choice is server-only; a null result clears the clients' target and ends
                // the skill at once.
                var target = Boss.SearchTarget.Search(true);
                if (target == null)
                {
                    RpcSetState(null);
                    StopSkill();
                    return;
                }

                RpcSetState(target);
            }

            await UniTask.Delay(200, cancellationToken: cancellationToken);

            if (_target == null)
                return;

            var allShrinkTasks = new List<UniTask>();

            for (var iteration = 0; iteration < count; iteration++)
            {
                var pos = _target.CenterPos;
                var handles = new LaserHandle[vertexCount];
                var vertices = new Vector2[vertexCount];

                // A plain GameObject acts as the rotating pivot and is destroyed in ShrinkPrison's
                // finally block, or below if cancelled before it shrinks.
                var dummyTransform = new GameObject($"PrisonCenter_{iteration}").transform;
                dummyTransform.position = pos;

                for (var i = 0; i < vertexCount; i++)
                {
                    handles[i] = new LaserHandle(
                        PoolManager.Get(laserOriginPrefab),
                        Boss.CurrentEntity
                    );
                }

                // Places the lasers at initialRadius with no rotation before the warning starts,
                // so the warnings show where the lasers will fire.
                UpdatePrison(initialRadius, 0, dummyTransform, handles, vertices);

                try
                {
                    // 1️⃣ 다각형이 완전히 생길 때까지 기다림
                    var tasks = new UniTask[vertexCount];
                    for (var i = 0; i < vertexCount; i++)
                    {
                        tasks[i] = handles[i].WarningAsync(cancellationToken);
                    }

                    await UniTask.WhenAll(tasks);

                    var onTasks = new UniTask[vertexCount];
                    for (var i = 0; i < vertexCount; i++)
                    {
                        onTasks[i] = handles[i].TurnOnAsync(cancellationToken);
                    }

                    await UniTask.WhenAll(onTasks);
                }
                catch
                {
                    // Rethrowing lets a failure or cancellation end the whole skill. Prisons
                    // already handed to ShrinkPrison clean up in their own finally blocks.
                    ReleasePrison(handles, dummyTransform);
                    throw;
                }

                var prison = new PrisonData
                {
                    Handles = handles,
                    Vertices = vertices,
                    DummyTransform = dummyTransform,
                    SpawnTime = Time.time
                };

                // Not awaited here, so earlier prisons keep shrinking while the next one is warned
                // and turned on. The tasks are collected and awaited together after the loop.
                allShrinkTasks.Add(ShrinkPrison(prison, cancellationToken));

                if (iteration < count - 1)
                    await UniTask.WaitForSeconds(delay, cancellationToken: cancellationToken);
            }

            // 3️⃣ 모든 Shrink 완료 대기
            await UniTask.WhenAll(allShrinkTasks);

            // 이벤트 처리
            if (NetworkServer.active)
            {
                StopSkill();
            }
        }

        private async UniTask ShrinkPrison(PrisonData prison, CancellationToken cancellationToken)
        {
            // Declared outside the try so the finally can kill the rotation if the wait is
            // cancelled.
            Tween rotateTween = null;

            try
            {
                // 1) 수축 애니메이션
                LMotion.Create(initialRadius, finalRadius, duration)
                    .WithEase(LitMotion.Ease.InOutSine)
                    .Bind(r =>
                    {
                        // Reading the pivot's current z angle makes the shrink follow the DOTween
                        // rotation, so each step rebuilds the polygon both smaller and turned.
                        UpdatePrison(r, prison.DummyTransform.eulerAngles.z, prison.DummyTransform, prison.Handles,
                            prison.Vertices);
                    })
                    .ToUniTask(cancellationToken)
                    .Forget();

                // 2) 회전 애니메이션
                rotateTween = prison.DummyTransform
                    .DORotate(new Vector3(0, 0, rotationSpeed * duration), duration, RotateMode.LocalAxisAdd)
                    .SetEase(DG.Tweening.Ease.Linear);

                // Both animations are timed to duration, so this wait ends about when they do.
                // With rotationSpeed 30 and duration 7, the pivot turns a total of 210 degrees.
                await UniTask.WaitForSeconds(duration, cancellationToken: cancellationToken);

                // 3) 레이저 종료 대기
                var tasks = new UniTask[prison.Handles.Length];
                for (var i = 0; i < prison.Handles.Length; i++)
                    tasks[i] = prison.Handles[i].TurnOffAsync();

                await UniTask.WhenAll(tasks);
            }
            finally
            {
                rotateTween?.Kill();
                ReleasePrison(prison.Handles, prison.DummyTransform);
            }
        }

        /// <summary>
        /// Disposes every handle before destroying the pivot. Unity's null check also treats an
        /// already destroyed pivot as null.
        /// </summary>
        private static void ReleasePrison(LaserHandle[] handles, Transform pivot)
        {
            for (var i = 0; i < handles.Length; i++)
            {
                handles[i].Dispose();
            }

            // 4) 더미 제거
            if (pivot != null)
                UnityEngine.Object.Destroy(pivot.gameObject);
        }

        private void UpdatePrison(float radius, float rotation, Transform center,
            LaserHandle[] handles, Vector2[] vertices)
        {
            for (var i = 0; i < vertexCount; i++)
            {
                // Vertex i sits at 360 / vertexCount × i degrees plus rotation. With 3 vertices,
                // radius 8 and rotation 0, the vertices lie at 0, 120 and 240 degrees, at offsets
                // (8, 0), (-4, 6.93) and (-4, -6.93) from the centre.
                var angle = (360f / vertexCount * i + rotation) * Mathf.Deg2Rad;
                vertices[i] = (Vector2)center.position +
                              new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
            }

            for (var i = 0; i < vertexCount; i++)
            {
                var origin = vertices[i];
                // The modulo wraps the last vertex back to the first, so the edges close the
                // polygon. Each laser starts at its vertex, points at the next one and is cut to
                // the edge length. In the triangle above, laser 0 points from (8, 0) towards (-4,
                // 6.93), at 150 degrees, with a length of about 13.86.
                var diff = vertices[(i + 1) % vertexCount] - origin;

                handles[i].Origin.transform.SetPositionAndRotation(origin,
                    Quaternion.Euler(0, 0, Mathf.Atan2(diff.y, diff.x) * Mathf.Rad2Deg));
                handles[i].Origin.maxDistance = diff.magnitude;
            }
        }

        public override bool Weaved() => true;

        /// <summary>
        /// Groups one prison's lasers, vertex buffer and pivot so that ShrinkPrison and its cleanup
        /// handle them together.
        /// </summary>
        private class PrisonData
        {
            public LaserHandle[] Handles;
            public Vector2[] Vertices;
            public Transform DummyTransform;
            public float SpawnTime;
        }
    }
}
