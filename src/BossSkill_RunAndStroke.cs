/*
 * Server-driven boss skill that runs the boss along a randomly chosen weighted Bezier path, lays a
 * lightning trail behind it, then strikes every player near that trail. Skill first walks the boss
 * to the path start. It then advances the boss along the path each frame, sending the live
 * position to clients and capturing a trail point once per capture interval. Clients mirror
 * _capturedPoints through ClientRpcs and redraw the shared LineRenderer. After the run and a wait,
 * StrokeAttack tests players against the captured polyline and sends evenly spaced effect
 * positions to clients, which spawn effects and fade the line. Each new run first clears the
 * previous stroke on the server and the clients.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using LitMotion;
using Lod;
using Mirror;
using UnityEngine;

public class BossSkill_RunAndStroke : BossSkillHolder
{
    [SerializeField] private float _runSpeed = 5f;
    /// <summary>
    /// Hit radius around the trail polyline; Init sets the drawn line width to twice this, so the
    /// visible band matches the hit area.
    /// </summary>
    [SerializeField] private float _strokeRange = 1f;
    [SerializeField] private float _moveAndWaitTime;
    [SerializeField] private float _attackAndWaitTime;

    [Header("Trail Settings")]
    [SerializeField] private float _pointCaptureInterval = 0.1f;

    [Header("Lightning Effect Settings")]
    [SerializeField] private float _lightningEffectInterval = 1f;
    
    [SerializeField] private LineRenderer _lineRenderer;

    private BatteryBoss _batteryBoss;
    private WeightedBezierPathBehaviour _currentRunPath;
    /// <summary>
    /// Trail polyline in world space, filled on the server by AddPointAndSync and mirrored on
    /// clients by RpcAddPoint.
    /// </summary>
    private List<Vector3> _capturedPoints = new List<Vector3>();
    private float _lastPointCaptureTime;
    /// <summary>
    /// Live boss position, drawn as an extra last vertex while trailing so the line reaches the
    /// boss between captures.
    /// </summary>
    private Vector3 _currentTrailPosition;
    /// <summary>
    /// Set on the server and on clients while a run is in progress; it switches redraws between the
    /// live-tip form and the plain captured polyline.
    /// </summary>
    private bool _isTrailing;
    /// <summary>
    /// Material colour read in Init and restored by ClearPreviousStroke after a fade has taken its
    /// alpha to zero.
    /// </summary>
    private Color _originalLineColor;
    private MotionHandle _fadeMotionHandle;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _batteryBoss = bossBase as BatteryBoss;
        
        if (_lineRenderer != null)
        {
            float width = _strokeRange * 2f;
            _lineRenderer.startWidth = width;
            _lineRenderer.endWidth = width;
            _lineRenderer.positionCount = 0;
            // Captured points are world positions, so the renderer must not apply its own
            // transform to them.
            _lineRenderer.useWorldSpace = true;

            if (_lineRenderer.material != null)
            {
                _originalLineColor = _lineRenderer.material.color;
            }
        }
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        if (_batteryBoss == null)
        {
            return;
        }

        // Only the server drives the run; clients just receive the RPCs.
        if (!isServer)
        {
            return;
        }

        // Clears the clients and the server copy, so the new trail does not append to the old
        // points.
        RpcClearStroke();
        ClearPreviousStroke();

        _currentRunPath = GetRandomRunPath();
        if (_currentRunPath == null)
        {
            return;
        }

        BossMove.StopMove();
        await UniTask.Yield(cancellationToken);

        // Path position at time 0 is the start of the path.
        Vector3 startPosition = _currentRunPath.GetPositionAtSpeedAndTime(_runSpeed, 0f);

        BossAnimator.SetBool(BossMove.IsMove, true);
        // Approach time keeps the run speed: 10 units away at speed 5 gives a 2 second move. The
        // distance is measured in 2D, ignoring z.
        float moveTime = Vector2.Distance(CurrentEntity.transform.position, startPosition) / _runSpeed;
        BossMove.MoveToTarget(startPosition, moveTime);
        Vector3 dir = (startPosition - CurrentEntity.transform.position).normalized;
        BossWatch.SetWatchDir(dir);

        await UniTask.WaitForSeconds(moveTime, false, PlayerLoopTiming.Update, cancellationToken);

        // The run lasts path length divided by speed, measured on Time.time from startTime; 20
        // units at speed 5 gives 4 seconds.
        float totalLength = _currentRunPath.GetTotalLength();
        float duration = totalLength / _runSpeed;
        float startTime = Time.time;
        _lastPointCaptureTime = startTime;
        _currentTrailPosition = startPosition;
        // Seeds the trail with the start point before clients begin drawing the live tip.
        AddPointAndSync(startPosition);
        RpcStartTrail();
        _isTrailing = true;

        while (Time.time - startTime < duration && !cancellationToken.IsCancellationRequested)
        {
            BossAnimator.SetBool(BossMove.IsMove, true);
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            float currentTime = Time.time - startTime;
            Vector3 currentPosition = _currentRunPath.GetPositionAtSpeedAndTime(_runSpeed, currentTime);
            BossMove.MoveToTarget(currentPosition);
            // The trail follows this object's actual transform rather than the computed path
            // point.
            _currentTrailPosition = transform.position;
            // The live tip is sent every frame, while a point is captured only once per interval:
            // at 60 fps with an interval of 0.1 that is about every sixth frame.
            RpcUpdateCurrentTrailPosition(_currentTrailPosition);
            if (Time.time - _lastPointCaptureTime >= _pointCaptureInterval)
            {
                AddPointAndSync(_currentTrailPosition);
                _lastPointCaptureTime = Time.time;
            }

            await UniTask.Yield(cancellationToken);
        }

        _isTrailing = false;
        // A final point at the end position closes the gap since the last capture, which can be up
        // to one interval behind.
        AddPointAndSync(transform.position);
        RpcEndTrail();

        _currentRunPath = null;
        BossAnimator.SetBool(BossMove.IsMove, false);

        await UniTask.WaitForSeconds(_moveAndWaitTime, false, PlayerLoopTiming.Update, cancellationToken);

        // Hits and effects use the trail as it stands after the post-run wait.
        StrokeAttack();

        await UniTask.WaitForSeconds(_attackAndWaitTime, false, PlayerLoopTiming.Update, cancellationToken);

        StopSkill();

    }

    /// <summary>
    /// Runs on the server: it damages players near the trail, then ships the effect positions to
    /// clients so every client spawns the same effects.
    /// </summary>
    private void StrokeAttack()
    {
        if (!isServer)
        {
            return;
        }

        CheckStrokeCollisionWithPlayers();
        List<Vector3> effectPositions = CalculateEffectPositions();
        RpcExecuteStrokeAttack(effectPositions.ToArray());
    }

    /// <summary>
    /// Walks the captured polyline and returns points spaced _lightningEffectInterval apart by
    /// cumulative distance, plus the final point. Example with interval 1 and points (0,0),
    /// (2.5,0), (3,0): the first segment yields distances 0, 1 and 2; the second, of length 0.5,
    /// yields distance 3 at t = 1, which is (3,0); then (3,0) is appended again as the last point.
    /// </summary>
    private List<Vector3> CalculateEffectPositions()
    {
        List<Vector3> effectPositions = new List<Vector3>();

        // Fewer than two points form no segment, so the result is empty.
        if (_capturedPoints.Count < 2)
        {
            return effectPositions;
        }

        float totalDistance = 0f;
        float lastEffectDistance = 0f;

        for (int i = 0; i < _capturedPoints.Count - 1; i++)
        {
            Vector3 start = _capturedPoints[i];
            Vector3 end = _capturedPoints[i + 1];
            float segmentLength = Vector3.Distance(start, end);

            // lastEffectDistance is cumulative along the whole trail, so spacing carries across
            // segment boundaries. A zero-length segment uses t = 0.
            while (lastEffectDistance <= totalDistance + segmentLength)
            {
                float t = Mathf.InverseLerp(0f, segmentLength, lastEffectDistance - totalDistance);

                Vector3 effectPosition = Vector3.Lerp(start, end, t);
                effectPositions.Add(effectPosition);

                lastEffectDistance += _lightningEffectInterval;
            }

            totalDistance += segmentLength;
        }

        if (_capturedPoints.Count > 0)
        {
            effectPositions.Add(_capturedPoints[_capturedPoints.Count - 1]);
        }

        return effectPositions;
    }

    /// <summary>
    /// Server only: stores the point locally and broadcasts it, keeping every copy of
    /// _capturedPoints in the same order.
    /// </summary>
    private void AddPointAndSync(Vector3 point)
    {
        if (!isServer)
        {
            return;
        }

        _capturedPoints.Add(point);
        RpcAddPoint(point);
    }

    [ClientRpc]
    private void RpcClearStroke()
    {
        ClearPreviousStroke();
    }

    [ClientRpc]
    private void RpcAddPoint(Vector3 point)
    {
        // On a host the server has already stored this point.
        if (!isServer)
        {
            _capturedPoints.Add(point);
        }
        // While trailing, the per-frame live-tip RPC redraws the line, so this redraws only
        // outside a run.
        if (!_isTrailing)
        {
            UpdateLineRenderer();
        }
    }

    /// <summary>
    /// Switches clients into live-tip drawing; the server sets its own flag right after sending
    /// this.
    /// </summary>
    [ClientRpc]
    private void RpcStartTrail()
    {
        _isTrailing = true;
        UpdateLineRendererWithTrail();
    }

    [ClientRpc]
    private void RpcUpdateCurrentTrailPosition(Vector3 currentTrailPos)
    {
        _currentTrailPosition = currentTrailPos;
        if (_isTrailing)
        {
            UpdateLineRendererWithTrail();
        }
    }

    [ClientRpc]
    private void RpcEndTrail()
    {
        _isTrailing = false;
        UpdateLineRenderer();
    }

    /// <summary>
    /// Runs on every client, spawning an effect at each server-computed position and then fading
    /// the trail line.
    /// </summary>
    [ClientRpc]
    private void RpcExecuteStrokeAttack(Vector3[] effectPositions)
    {
        foreach (var pos in effectPositions)
        {
            SpawnStrokeEffect(pos);
        }

        StartLineRendererFadeOut();
    }

    /// <summary>
    /// Draws the captured points plus _currentTrailPosition as one extra vertex; 3 captured points
    /// give 4 vertices.
    /// </summary>
    private void UpdateLineRendererWithTrail()
    {
        if (_lineRenderer == null)
        {
            return;
        }

        if (_isTrailing && _capturedPoints.Count > 0)
        {
            Vector3[] tempPoints = new Vector3[_capturedPoints.Count + 1];
            _capturedPoints.CopyTo(tempPoints);
            tempPoints[_capturedPoints.Count] = _currentTrailPosition;

            _lineRenderer.positionCount = tempPoints.Length;
            _lineRenderer.SetPositions(tempPoints);
        }
        else
        {
            UpdateLineRenderer();
        }
    }

    /// <summary>
    /// Draws only the captured points. With none, it leaves the renderer unchanged, so emptying the
    /// line is done by ClearPreviousStroke.
    /// </summary>
    private void UpdateLineRenderer()
    {
        if (_lineRenderer == null || _capturedPoints.Count == 0)
        {
            return;
        }

        _lineRenderer.positionCount = _capturedPoints.Count;
        _lineRenderer.SetPositions(_capturedPoints.ToArray());
    }
    
    private void StartLineRendererFadeOut()
    {
        if (_lineRenderer == null || _lineRenderer.material == null)
        {
            return;
        }

        // Cancels any running fade first, so two tweens never write the colour at once.
        if (_fadeMotionHandle.IsActive())
        {
            _fadeMotionHandle.Cancel();
        }

        Color startColor = _lineRenderer.material.color;
        Color endColor = new Color(startColor.r, startColor.g, startColor.b, 0f);

        // Tweens only alpha, down to 0 over 0.2 seconds; the bind re-checks the renderer and
        // material because it runs on later frames.
        _fadeMotionHandle = LMotion.Create(startColor, endColor, 0.2f)
            .Bind((color) =>
            {
                if (_lineRenderer != null && _lineRenderer.material != null)
                {
                    _lineRenderer.material.color = color;
                }
            });
    }
    
    /// <summary>
    /// Resets the trail on whichever side calls it: drops the points, stops any fade and restores
    /// the original colour so the next line is visible.
    /// </summary>
    private void ClearPreviousStroke()
    {
        _capturedPoints.Clear();
        _isTrailing = false;
        
        if (_fadeMotionHandle.IsActive())
        {
            _fadeMotionHandle.Cancel();
        }

        if (_lineRenderer != null)
        {
            _lineRenderer.positionCount = 0;
            if (_lineRenderer.material != null)
            {
                _lineRenderer.material.color = _originalLineColor;
            }
        }
    }
    
    private void CheckStrokeCollisionWithPlayers()
    {
        if (_capturedPoints.Count < 2)
        {
            return;
        }

        // Each player is tested against the whole trail and is hit at most once per attack.
        foreach (var player in PlayerManager.Players)
        {
            if (IsPlayerHitByStroke(player.transform.position))
            {
                OnPlayerHitByStroke(player.Player);
            }
        }
    }

    /// <summary>
    /// True when the position lies within _strokeRange of any segment of the captured polyline;
    /// stops at the first such segment.
    /// </summary>
    public bool IsPlayerHitByStroke(Vector3 playerPosition)
    {
        if (_capturedPoints.Count < 2)
        {
            return false;
        }

        for (int i = 0; i < _capturedPoints.Count - 1; i++)
        {
            Vector3 lineStart = _capturedPoints[i];
            Vector3 lineEnd = _capturedPoints[i + 1];

            float distance = DistancePointToLineSegment(playerPosition, lineStart, lineEnd);
            if (distance <= _strokeRange)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Projects the point onto the segment with t clamped to 0..1, so past an end the end point is
    /// used. Example: segment (0,0,0)-(4,0,0) and point (6,1,0) give dot 24 and t = 24/16 = 1.5,
    /// clamped to 1; the projection is (4,0,0) and the distance is √5 ≈ 2.24.
    /// </summary>
    private float DistancePointToLineSegment(Vector3 point, Vector3 lineStart, Vector3 lineEnd)
    {
        Vector3 lineVec = lineEnd - lineStart;
        float lineLength = lineVec.magnitude;

        // A zero-length segment is a single point; this branch also avoids dividing by zero.
        if (lineLength == 0)
        {
            return Vector3.Distance(point, lineStart);
        }

        float t = Mathf.Clamp01(Vector3.Dot(point - lineStart, lineVec) / (lineLength * lineLength));
        Vector3 projection = lineStart + t * lineVec;

        return Vector3.Distance(point, projection);
    }

    private void OnPlayerHitByStroke(Player player)
    {
        // Damage goes through the base AttackTarget, passing a zero vector.
        AttackTarget(player, Vector2.zero);
    }

    /// <summary>
    /// Effect spawning is delegated to the boss; without a BatteryBoss nothing is spawned.
    /// </summary>
    private void SpawnStrokeEffect(Vector3 position)
    {
        if (_batteryBoss == null)
        {
            return;
        }

        _batteryBoss.SpawnStrokeEffect(position);
    }

    /// <summary>
    /// 무작위 경로를 가져옵니다.
    /// </summary>
    public WeightedBezierPathBehaviour GetRandomRunPath()
    {
        // Returns null when the boss or its collector is missing, which makes Skill return before
        // any movement.
        if (_batteryBoss == null || _batteryBoss.RunPathCollector == null)
        {
            return null;
        }

        return _batteryBoss.RunPathCollector.GetRandomPathBehaviour();
    }
}
