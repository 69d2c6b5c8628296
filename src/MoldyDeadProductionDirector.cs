/*
 * Sets up the Moldy boss death cutscene so the boss ends near a point offset from the world
 * centre. PlayProduction measures the distance to that point and turns it into a number of loop
 * repeats and a loop speed. It then aims the boss, initializes MoldyDeadMove with the speeds and
 * only then starts the base playback. A timeline event calls OnGetRepeatAnimationEvent, which
 * rewinds to the loop start until the count is reached and unmutes the Override and control tracks
 * for the last pass.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Timeline;

public class MoldyDeadProductionDirector : DeadProductionDirector
{
    private MoldyBoss _moldyBoss;
    
    [SerializeField] private Vector2 _offset;
    
    [SerializeField] private float _backwardMovementSpeed = 3f;
    [SerializeField] private float _backwardAnimationDuration = 2f;
    [SerializeField] private float _backwardAgainAnimationDuration = 2f;
    
    [SerializeField] private float _forwardAnimationDuration = 1f;
    [SerializeField] private float _forwardMovementSpeed = 2f;
    
    [SerializeField] private float _loopAnimationTime = 1.5f;
    [SerializeField] private float _flyingAnimationDuration = 0.5f;
    
    private Vector2 _watchDirection;
    
    private int _currentAnimationCount;
    private int _targetAnimationCount;
    
    private float _remainingRatio;

    protected override void Awake()
    {
        base.Awake();
        _moldyBoss = GetComponentInParent<MoldyBoss>();
    }

    public override void PlayProduction()
    {
        // Boss position minus centre. GetTargetPosition uses its sign to mirror the offset before
        // this field is overwritten below.
        _watchDirection = (Vector2)_moldyBoss.transform.position - WorldBound.Center;
        
        float centerDistance = GetCenterDistanceFromBoss(); 

        // Adds the distance covered moving forward and removes what the fixed backward phases
        // cover, leaving what the loops must cover.
        centerDistance += _forwardMovementSpeed * _forwardAnimationDuration;
        centerDistance -= _backwardMovementSpeed * _backwardAgainAnimationDuration;
        centerDistance -= _backwardMovementSpeed * _flyingAnimationDuration;
        
        float loopDistance = _backwardMovementSpeed * _backwardAnimationDuration * 1.5f;
        // Example with defaults and a 20-unit distance: 20 + 2 - 6 - 1.5 = 14.5 and loopDistance
        // is 3 × 2 × 1.5 = 9, so the truncated count is 1. At 30 units the count is 24.5 / 9,
        // truncated to 2.
        _targetAnimationCount = (int)(centerDistance / (loopDistance));
        _targetAnimationCount = Mathf.Max(1, _targetAnimationCount); 
        // A single pass is also the last one, so the Override tracks are on from the start;
        // otherwise they wait for OnGetRepeatAnimationEvent.
        if (_targetAnimationCount <= 1)
        {
            ActiveOverrideTrack(true);
        }
        else
        {
            ActiveOverrideTrack(false);
        }
        
        // Stretches the loop speed so the whole count covers the distance exactly. A ratio of 14.5
        // / 9 ≈ 1.61 gives a loop speed of about 4.83, and 24.5 / 18 ≈ 1.36 gives about 4.08. A
        // negative distance leaves both values negative.
        _remainingRatio = centerDistance / (_targetAnimationCount * loopDistance);
        float remainingSpeed = _backwardMovementSpeed * _remainingRatio;
        
        _currentAnimationCount = 0;
        
        Vector3 direction = ((Vector3)GetTargetPosition() - _moldyBoss.transform.position).normalized;
        _watchDirection = direction;
        // The watch direction is the move direction with x mirrored.
        _watchDirection.x *= -1;
        
        _moldyBoss.BossWatch.SetWatchDir(_watchDirection, 0f, Ease.Linear);
        _moldyBoss.MoldyDeadMove.Initialize(_forwardMovementSpeed, _backwardMovementSpeed, remainingSpeed, direction);
        
        
        // Called last, so the move setup and track muting are in place before binding and
        // playback.
        base.PlayProduction();
    }

    private void ActiveOverrideTrack(bool isActive)
    {
        var timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        if (timelineAsset == null) return;
        foreach (TrackAsset track in timelineAsset.GetOutputTracks())
        {
            if (track is AnimationTrack animationTrack)
            {
                foreach (TrackAsset childTrack in animationTrack.GetChildTracks())
                {
                    // Matches child tracks whose name's first space-separated word is Override;
                    // control tracks are toggled along with them.
                    if (childTrack.name.Split(' ')[0] == "Override")
                    {
                        childTrack.muted = !isActive;
                    }
                }
            }
            else if (track is ControlTrack controlTrack)
            {
                controlTrack.muted = !isActive;
            }
        }
        PlayableDirector.RebuildGraph();
        PlayableDirector.Evaluate();
    }
    
    public void OnGetRepeatAnimationEvent()
    {
        _currentAnimationCount++;
        //생존 루프
        if (_currentAnimationCount < _targetAnimationCount)
        {
            // With a target of 3, events 1 and 2 rewind, event 2 also enables Override, and event
            // 3 lets the timeline run on, so the loop plays three times.
            PlayableDirector.time = _loopAnimationTime;
            //마지막 루프
            if (_currentAnimationCount == _targetAnimationCount - 1)
            {
                ActiveOverrideTrack(true);
            }
        }
    }

    private float GetCenterDistanceFromBoss()
    {
        if (_moldyBoss == null) return 0f;
        
        Vector3 currentPosition = _moldyBoss.transform.position;
        Vector2 targetPosition = GetTargetPosition();
        
        return Vector2.Distance(currentPosition, targetPosition);
    }

    private Vector2 GetTargetPosition()
    {
        Vector2 targetOffset = _offset;
        if (_watchDirection.x > 0)
        {
            // When the boss is right of centre the offset's x is mirrored, which puts the target
            // on the boss's side when _offset.x is positive.
            targetOffset.x *= -1;
        }
        return WorldBound.Center - targetOffset;
    }
}
