/*
 * Drives the Eater boss's animated tongue during its cutscene. BossSetting holds back the base
 * binding until the EaterManagerBoss reports its spawned EaterBoss, and client binding caches the
 * same boss, so MoveTongue has a target. MoveTongue runs LiquidAsync for _attackDuration seconds.
 * Each frame it advances the sweep angle, rebuilds a sine-wave point list along the tongue, and
 * pushes that list to the boss's LineRenderer and tip sprite. A run that finishes clears the line,
 * and a new run or the director stopping cancels the run in progress.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Playables;

public class EaterBossRing : BossRing
{
    
    [SerializeField] private float _maxTongueLength = 5f;
    [SerializeField] private float _pointDistance = 0.1f;
    [SerializeField] private float _attackDuration = 0.5f;
    /// <summary>
    /// Total sweep in degrees. The sweep is centred on the start direction, so 100 covers ±50°.
    /// </summary>
    [SerializeField] private float _liquidAngle = 100f;
    [SerializeField] private float _scrollDistance = 10f;
    /// <summary>
    /// The sine phase advances by x / _sinFrequencyLength, so 0.3 gives one full wave about every
    /// 1.88 units of tongue.
    /// </summary>
    [SerializeField] private float _sinFrequencyLength = 0.3f;
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private Vector2 _liquidDirection = Vector2.right;
    
    [SerializeField] private AnimationCurve _lengthCurve;
    [SerializeField] private AnimationCurve _amplitudeCurve;
    [SerializeField] private AnimationCurve _scrollCurve;
    [SerializeField] private AnimationCurve _sinApplyStrengthCurve;
    [SerializeField] private AnimationCurve _liquidAngleCurve;
    /// <summary>
    /// Sweep start angle, set per run in LiquidAsync. _currentAngle holds the angle for the current
    /// frame.
    /// </summary>
    private float _liquidStartAngle;
    private float _currentAngle;
    private CancellationTokenSource _liquidCancellationTokenSource;
    private EaterBoss _eaterBoss;
    private float YRatio => MathF.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// The base is not called here. The manager boss is parked at the origin, and the base setup is
    /// applied to the EaterBoss when OnStartEaterBossSpawned fires.
    /// </summary>
    protected override void BossSetting(BossBase bossBase)
    {
        bossBase.transform.position = Vector3.zero;
        if (bossBase is EaterManagerBoss eaterBoss)
        {
            eaterBoss.OnStartEaterBossSpawned += OnStartEaterBossSpawned;
        }
    }

    protected override void Awake()
    {
        base.Awake();
        OnClientBossBindedEvent += OnClientBossBinded;
    }

    private void OnClientBossBinded(BossBase bossBase)
    {
        // The cast gives null for any other boss type, and a null _eaterBoss makes MoveTongue do
        // nothing.
        _eaterBoss = bossBase as EaterBoss;
    }

    private void OnStartEaterBossSpawned(EaterBoss eaterBoss)
    {
        if (eaterBoss == null) { return; }
        base.BossSetting(eaterBoss);
        _eaterBoss = eaterBoss;
    }

    public void MoveTongue()
    {
        if (_eaterBoss == null) { return; }
        // Each call passes a new empty list, which UpdateTongueVisual then refills every frame.
        LiquidAsync(_liquidDirection, new List<Vector3>(), _eaterBoss.TongueLineRenderer, _eaterBoss.TongueEndSprite).Forget();
    }

    public async UniTask LiquidAsync(Vector3 direction, List<Vector3> currentPositions, LineRenderer lineRenderer, SpriteRenderer tongueEndSprite)
    {
        // When the boss is not watching left, the angle is mirrored, so 0° becomes 180°. The start
        // then moves back by half the sweep; for example, 0° with a 100° sweep runs from −50° to
        // +50°.
        float startAngle = direction.GetAngle();
        if (!_eaterBoss.BossWatch.IsWatchingLeft)
        {
            startAngle *= -1;
            startAngle += 180f;
        }
        
        startAngle -= _liquidAngle / 2f;
        _liquidStartAngle = startAngle;
        // Cancelling the previous source stops any run still in progress, so only one run drives
        // the shared renderers at a time.
        _liquidCancellationTokenSource?.Cancel();
        _liquidCancellationTokenSource = new CancellationTokenSource();
        
        float startTime = Time.time;
        // elapsed goes from 0 to 1 over _attackDuration and drives every curve; for example, 0.25
        // s into a 0.5 s attack gives 0.5.
        while (Time.time < startTime + _attackDuration && !_liquidCancellationTokenSource.IsCancellationRequested)
        {
            float elapsed = Mathf.Clamp01((Time.time - startTime) / _attackDuration);
            LiquidateTongue(elapsed);
            UpdateTongueVisual(elapsed, currentPositions);
            UpdatePositions(currentPositions, lineRenderer, tongueEndSprite);
            // A cancel ends the run at this await, before the clear below is reached, which is why
            // OnPlayableDirectorStopped clears the tongue itself.
            await UniTask.Yield(_liquidCancellationTokenSource.Token); 
        }
        // A run that finishes normally hides the tongue by pushing an empty list.
        UpdatePositions(new List<Vector3>(), _eaterBoss.TongueLineRenderer, _eaterBoss.TongueEndSprite);
    }

    protected override void OnPlayableDirectorStopped(PlayableDirector director)
    {
        _liquidCancellationTokenSource?.Cancel();
        UpdatePositions(new List<Vector3>(), _eaterBoss.TongueLineRenderer, _eaterBoss.TongueEndSprite);
        base.OnPlayableDirectorStopped(director);
    }

    private void LiquidateTongue(float elapsed)
    {
        // A curve value of 0 keeps the start angle and 1 reaches the far edge; with a start of −50
        // and a sweep of 100, a value of 0.5 points at 0°.
        _currentAngle = _liquidStartAngle + _liquidAngleCurve.Evaluate(elapsed) * _liquidAngle;
    }

    public void UpdateTongueVisual(float elapsed, List<Vector3> currentPositions)
    {
        // Length stays within 0 to max even if the curve overshoots. The point count is length
        // divided by spacing, rounded up, so 5 / 0.1 gives 50 points.
        float length = Mathf.Clamp01(_lengthCurve.Evaluate(elapsed)) * _maxTongueLength;
        float amplitude = _amplitudeCurve.Evaluate(elapsed);
        float scroll = _scrollCurve.Evaluate(elapsed) * _scrollDistance;
        
        int count = Mathf.CeilToInt(length / _pointDistance);
        
        currentPositions.Clear();
        // Fewer than two points leaves the list empty, and UpdatePositions treats an empty list as
        // hiding the tongue.
        if (count <= 1) { return; }
        
        for (int i = 0; i < count; i++)
        {
            // ratio is 0 at the base and 1 at the tip, so the strength curve can taper the wave
            // along the tongue.
            float ratio = Mathf.Clamp01(i / (float)(count - 1));
            
            float x = ratio * length;
            // scroll shifts the sine phase over time, moving the wave along the tongue, while
            // amplitude and the per-point strength scale its height.
            float y = Mathf.Sin(x / _sinFrequencyLength + scroll) *
                      amplitude * _sinApplyStrengthCurve.Evaluate(ratio);
            Vector3 pos = new Vector3(x, y, 0);
            // The wave is built along +X and rotated to the sweep angle. Its Y is then multiplied
            // by YRatio, about 0.707 for a 45° floor, which squashes its vertical reach.
            pos = Quaternion.Euler(0f, 0f, _currentAngle) * pos;
            pos.y *= YRatio;
            
            currentPositions.Add(pos);
        }
    }

    private void UpdatePositions(List<Vector3> currentPositions, LineRenderer lineRenderer, SpriteRenderer tongueEndSprite)
    {
        // Fewer than two points hides both the line and the tip sprite.
        if (currentPositions.Count <= 1)
        {
            lineRenderer.positionCount = 0;
            if(tongueEndSprite != null)
                tongueEndSprite.enabled = false;
            
            return;
        }
        
        // The points are copied into an array so they can be handed to SetPositions.
        Vector3[] positions = new Vector3[currentPositions.Count];
        for (int i = 0; i < positions.Length; i++)
            positions[i] = currentPositions[i];
        
        lineRenderer.positionCount = positions.Length;
        lineRenderer.SetPositions(positions);

        tongueEndSprite.enabled = true;
        if (positions.Length > 1)
        {
            // The tip sprite takes its orientation from the last point and the one before it.
            UpdateTongueEndSprite(lineRenderer, tongueEndSprite, positions[^1], positions[^2]);
        }
        else if (positions.Length == 1)
        {
            UpdateTongueEndSprite(lineRenderer, tongueEndSprite, positions[^1], positions[^1]);
        }
        else
        {
            tongueEndSprite.enabled = false;
        }
    }

    private void UpdateTongueEndSprite(LineRenderer lineRenderer, SpriteRenderer tongueEndSprite, Vector3 position, Vector3 secPosition)
    {
        // Points are mapped to world space by scaling with the renderer's lossyScale and adding
        // its position. The renderer's rotation is not applied.
        position = ConvertToLineRendererTransform(lineRenderer, position);
        secPosition = ConvertToLineRendererTransform(lineRenderer, secPosition);
        
        if (tongueEndSprite != null)
        {
            tongueEndSprite.transform.position = position;
            // diff points from the tip back along the tongue. X is negated when the boss is not
            // watching left, matching the mirrored sweep in LiquidAsync.
            Vector3 diff = secPosition - position;
            diff.x *= _eaterBoss.BossWatch.IsWatchingLeft ? 1 : -1;
            tongueEndSprite.transform.localRotation = Quaternion.Euler(0f, 0f, diff.GetAngle());
            
            // When the tip is above the renderer's origin, both are drawn behind (−1 and −2);
            // otherwise they are drawn in front (500 and 499). In both cases the line sorts one
            // below the sprite.
            if (tongueEndSprite.transform.position.y > lineRenderer.transform.position.y)
            {
                tongueEndSprite.sortingOrder = -1;
                lineRenderer.sortingOrder = -2;
            }
            else
            {
                tongueEndSprite.sortingOrder = 500;
                lineRenderer.sortingOrder = 499;
            }
        }
    }

    private Vector3 ConvertToLineRendererTransform(LineRenderer lineRenderer, Vector3 position)
    {
        position = Vector3.Scale(position, lineRenderer.transform.lossyScale);
        position = lineRenderer.transform.position + position;
        return position;
    }
}
