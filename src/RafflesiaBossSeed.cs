/*
 * Implements a networked boss seed that flies to a target point along a height arc and, when
 * exploded, scatters spikes over a grid of points around it. Init on the server starts the flight
 * through client RPCs. ExplodeSeed runs at most once per Init: it triggers the Go animation on
 * clients, waits, runs one of three scatter patterns, plays Die and returns the object to the
 * network pool. Patterns fire through ShotBulletToTarget, which shoots via the owning boss. Every
 * wait uses the boss's lifetime cancellation token.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class RafflesiaBossSeed : NetworkBehaviour, IScatterSkill {
    protected static readonly int GoHash = Animator.StringToHash("Go");
    protected static readonly int DieHash = Animator.StringToHash("Die");

    [SerializeField] private float _firstBulletFallDuration = 0.5f;
    [SerializeField] private float _totalFallSpreadDuration = 5f;
    [SerializeField] private float _scatterWaitTime = 1.5f;
    [Header("씨앗 주변 생성 설정")] [SerializeField] private float _gridSize = 1f;
    [SerializeField] private int _gridWidth = 10;
    [SerializeField] private int _gridHeight = 10;
    [SerializeField] private float _goSpeed = 7f;
    [SerializeField] private AnimationCurve _heightAnimationCurve = AnimationCurve.EaseInOut(0, 1, 1, 0);
    [SerializeField] private int _spikeCount = 4;
    [SerializeField] private SpikeWaveScatterPattern _waveScatterPattern;
    [SerializeField] private SpikeArcScatterPattern _arcScatterPattern;
    [SerializeField] private SpikeCrossScatterPattern _crossScatterPattern;
    [SerializeField] private SeedType _seedType;
    /// <summary>
    /// Seconds waited after ExplodeSeed before the selected scatter pattern starts.
    /// </summary>
    [SerializeField] private float _executeAniTime = 0.8333f;

    private enum SeedType {
        Arc,
        Wave,
        Cross
    }
    
    public float FirstBulletFallDuration => _firstBulletFallDuration;
    public float TotalFallSpreadDuration => _totalFallSpreadDuration;
    public float ScatterWaitTime => _scatterWaitTime;

    private RafflesiaBoss _rafflesiaBoss;

    private Animator _animator;

    [SerializeField] private Transform _heightTransform;

    private bool _isExploded;
    /// <summary>
    /// Written only by RpcSetIsGrounded: false from Init until 0.3 seconds after the landing tween
    /// completes.
    /// </summary>
    private bool _isGrounded;

    private void Awake() {
        _animator = GetComponentInChildren<Animator>();
    }

    public void Init(RafflesiaBoss rafflesiaBoss, Vector3 position, float startHeight) {
        _rafflesiaBoss = rafflesiaBoss;
        // Reset here because the object is released to a pool and can be initialised again; a
        // stale true would make ExplodeSeed return early.
        _isExploded = default;
        RpcSetIsGrounded(false);
        RpcGo(position, startHeight);
    }

    [ClientRpc]
    private void RpcSetIsGrounded(bool grounded) {
        _isGrounded = grounded;
    }

    [ClientRpc]
    private void RpcGo(Vector3 position, float startHeight) {
        // Both tweens share this duration, so the ground move and the height drop finish together;
        // for example, a distance of 14 at speed 7 gives 2 seconds.
        float goTime = Vector3.Distance(transform.position, position) / _goSpeed;
        transform.DOMove(position, goTime).SetEase(Ease.Linear);
        _heightTransform.localPosition = new Vector3(0, startHeight, 0);
        _heightTransform.DOLocalMoveY(0, goTime).SetEase(_heightAnimationCurve)
            .OnComplete(() => { SetGroundedAsync().Forget(); });
    }

    private async UniTask SetGroundedAsync() {
        // Without a boss the token is already cancelled, so the delay ends by cancellation and the
        // grounded RPC is never sent.
        await UniTask.Delay(TimeSpan.FromSeconds(0.3f), cancellationToken: GetCancellationToken());
        RpcSetIsGrounded(true);
    }

    [ClientRpc]
    private void RpcSeedGo() {
        _animator.SetTrigger(GoHash);
    }

    public void ExplodeSeed() {
        if (_isExploded) {
            return;
        }

        _isExploded = true;

        // ClientRpc calls are only sent from the server, so the Go trigger is skipped elsewhere
        // while the pattern still runs.
        if (NetworkServer.active) {
            RpcSeedGo();
        }
        
        ExecuteScatterPatternAsync().Forget();
    }

    private async UniTask ExecuteScatterPatternAsync() {
        List<Vector2> positions = GenerateRectanglePositionsAroundSeed();
        // Any unmatched value falls back to the wave pattern.
        var selectedPattern = _seedType switch {
            SeedType.Wave => (ScatterPatternBase)_waveScatterPattern,
            SeedType.Arc => _arcScatterPattern,
            SeedType.Cross => _crossScatterPattern,
            _ => _waveScatterPattern
        };

        // An empty grid, such as a width of 0 or a seed entirely outside the world bounds, returns
        // before any waiting, firing, Die or pool release.
        if (positions == null || positions.Count == 0) {
            Debug.LogWarning("No positions available for spike pattern.");
            return;
        }
        await UniTask.WaitForSeconds(_executeAniTime, cancellationToken: GetCancellationToken());
        await selectedPattern.ExecutePattern(this, positions);
        RpcDie();
        await UniTask.WaitForSeconds(0.2666f, cancellationToken: GetCancellationToken());
        // Released 0.2666 seconds after the Die trigger so the animation can play first.
        NetworkPoolManager.Release(gameObject);
    }

    [ClientRpc]
    private void RpcDie() {
        _animator.SetTrigger(DieHash);
    }

    public virtual void ShotBulletToTarget(Vector2 targetPos, bool warn) {
        if (_rafflesiaBoss == null) return;

        // The bullet size passed on is the boss's circle diameter (CircleRadius * 2).
        AttackEvent attackEvent = _rafflesiaBoss.GetAttackEvent(Vector3.zero).Build();
        _rafflesiaBoss.Shot(attackEvent, targetPos, FirstBulletFallDuration,
            _rafflesiaBoss?.CircleRadius * 2f ?? 1f, _rafflesiaBoss?.YRatio ?? 1f, false, warn);
    }

    /// <summary>
    /// With no boss, this returns an already-cancelled token, so any wait that uses it stops at
    /// once.
    /// </summary>
    public System.Threading.CancellationToken GetCancellationToken() =>
        _rafflesiaBoss?.LifetimeCancellationToken ?? new System.Threading.CancellationToken(true);

    // ==================== 헬퍼 메서드 ====================
    
    public Vector2 GetCurrentCenterPosition() => transform.position;

    private List<Vector2> GenerateRectanglePositionsAroundSeed() {
        List<Vector2> positions = new List<Vector2>();
        Vector3 center = transform.position;

        // For example, width 10, size 1 and center x 0 give startX -5, so columns sit at -5
        // through 4.
        float startX = center.x - (_gridWidth * _gridSize * 0.5f);
        float startY = center.y - (_gridHeight * _gridSize * 0.5f);

        for (int x = 0; x < _gridWidth; x++) {
            for (int y = 0; y < _gridHeight; y++) {
                Vector2 position = new Vector2(startX + (x * _gridSize), startY + (y * _gridSize));

                if (IsPositionInMapBounds(position)) {
                    positions.Add(position);
                }
            }
        }

        return positions;
    }

    /// <summary>
    /// Points are evenly spaced by angle; a count of 4 gives 0, 90, 180 and 270 degrees, and a
    /// count of 0 returns an empty list without dividing.
    /// </summary>
    private List<Vector2> GenerateCirclePositionsAroundSeed(float radius, int count) {
        List<Vector2> positions = new List<Vector2>();
        Vector3 center = transform.position;

        for (int i = 0; i < count; i++) {
            float angle = i * Mathf.PI * 2f / count;
            Vector2 position = new Vector2(
                center.x + Mathf.Cos(angle) * radius,
                center.y + Mathf.Sin(angle) * radius
            );

            if (IsPositionInMapBounds(position)) {
                positions.Add(position);
            }
        }

        return positions;
    }

    private bool IsPositionInMapBounds(Vector2 position) {
        // Bounds checks are inclusive on every edge; with no world collider set, every point is
        // accepted.
        if (WorldBound.Collider2D != null) {
            Bounds bounds = WorldBound.Collider2D.bounds;
            return position.x >= bounds.min.x && position.x <= bounds.max.x &&
                   position.y >= bounds.min.y && position.y <= bounds.max.y;
        }

        return true;
    }
}
