/*
 * Grows a lava line from one end to the other and, every damageInterval seconds, damages each
 * living attack target whose collider touches it. Awake stores both end points and builds the
 * DamageScaler. OnEnable resets the scaler and replays the head animation. FixedUpdate collects
 * the netIds of touching targets, asks the scaler for each hit's damage on the server, then purges
 * ids that were not touched this tick.
 */
using System;
using System.Collections.Generic;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using UnityEngine.Pool;

public class LavaLine : MonoBehaviour
{
    [SerializeField]
    private LivingEntity attacker;

    [SerializeField]
    private LineRenderer lineRenderer;

    [SerializeField]
    private float damageInterval = 0.5f;

    [SerializeField]
    private float damagePerTick = 10f;

    [SerializeField]
    private int ticksPerDamageDouble = 5;

    private DamageScaler _damageScaler;
    private Vector2 _startPosition;
    private Vector2 _endPosition;
    private float _timer;

    private void Awake()
    {
        // Position 1 is the fixed tail and position 0 is the moving head, so the head is animated
        // from _startPosition to _endPosition.
        _startPosition = lineRenderer.GetPosition(1);
        _endPosition = lineRenderer.GetPosition(0);
        _damageScaler = new DamageScaler(damagePerTick, ticksPerDamageDouble);
    }

    private void OnEnable()
    {
        _damageScaler?.Reset();

        lineRenderer.SetPosition(1, _startPosition);

        // Over 5 seconds with OutCubic easing, the texture x scale goes from 0 to 5 while the head
        // travels the full line; e.g. at value 0.5 the head is halfway and the x scale is 2.5.
        LMotion.Create(0f, 1f, 5f)
            .WithEase(Ease.OutCubic)
            .Bind(value =>
            {
                lineRenderer.textureScale = new Vector2(Mathf.Lerp(0, 5, value), 0.5f);
                lineRenderer.SetPosition(0, Vector2.Lerp(_startPosition, _endPosition, value));
            }).AddTo(this);
    }

    /// <summary>
    /// Projects point onto the segment and clamps it to the ends; e.g. start (0,0,0), end (4,0,0)
    /// and point (6,2,0) project to 6, which clamps to 4 and returns (4,0,0).
    /// </summary>
    private static Vector3 GetClosestPointOnLine(Vector3 lineStart, Vector3 lineEnd, Vector3 point)
    {
        // 직선의 방향 벡터
        var lineDirection = lineEnd - lineStart;
        var lineLength = lineDirection.magnitude;
        lineDirection.Normalize();

        // lineStart에서 point까지의 벡터를 직선 방향으로 투영
        var projection = Vector3.Dot(point - lineStart, lineDirection);

        // 투영값을 선분의 길이 내로 제한
        projection = Mathf.Clamp(projection, 0f, lineLength);

        // 직선 위에서 가장 가까운 점 반환
        return lineStart + lineDirection * projection;
    }

    private void FixedUpdate()
    {
        _timer += Time.fixedDeltaTime;
        if (_timer < damageInterval)
            return;
        // Subtracting instead of zeroing keeps the overshoot, so later ticks stay on the interval
        // schedule.
        _timer -= damageInterval;
        var entities = MonoSingleton<EntityManager>.Instance.GetEntitiesByType(attacker.AttackTargets);

        using var _ = CollectionPool<HashSet<uint>, uint>.Get(out var netIDs);

        foreach (var entity in entities)
        {
            if (entity is LivingEntity { IsDead: true } or Player { PlayerRoll: { IsRolling: true } })
                continue;
            var livingEntity = entity as LivingEntity;
            if (livingEntity == null)
                continue;
            var collider = livingEntity.RootCollider;
            if(collider == null)
                continue;
            var points = new Vector3[lineRenderer.positionCount];
            lineRenderer.GetPositions(points);
            // Only the first two positions are used. A hit needs the collider's nearest point to
            // lie within 0.1 units of the line point nearest the entity's transform.
            var closestPoint = GetClosestPointOnLine(points[0], points[1], livingEntity.transform.position);
            var distance = Vector3.Distance(collider.ClosestPoint(closestPoint), closestPoint);
            if (distance <= 0.1f)
            {
                netIDs.Add(livingEntity.netId);
                if (NetworkServer.active)
                {
                    var damage = _damageScaler.Tick(livingEntity.netId);
                    livingEntity.TakeDamage(
                        new AttackEventBuilder(attacker, damage)
                        .SetDamageType(DamageType.NormalFlame | DamageType.IgnoreArmor)
                        .Build());
                }
            }
        }
        _damageScaler.PurgeAbsent(netIDs);
    }
}
