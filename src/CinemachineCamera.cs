/*
 * Wraps the Cinemachine camera on this object so gameplay can change its follow target,
 * orthographic size, vertical target offset and confining bounds. Awake caches the camera, its
 * position composer and its confiner. It also wraps the size and the Y offset in
 * TweenLocalCalculateValue objects, whose change events write straight to the lens or the
 * composer. The lens size is the sum of a base size and an eat size, so each can tween on its own.
 * Setting CameraSetting retargets Follow and LookAt, and SetFollow and Teleport act on whatever
 * target is current.
 */
using System;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Serialization;

public class CinemachineCamera : MonoBehaviour
{
    private MapCameraSetting _cameraSetting = MapCameraSetting.FollowPlayer;
    [FormerlySerializedAs("halfFollowPlayerController")] [SerializeField]
    private HalfBoundPlayerController halfBoundPlayerController;
    private Unity.Cinemachine.CinemachineCamera Camera { get; set; }
    private CustomConfiner Confiner { get; set; }
    public TweenLocalCalculateValue OrthographicSizeValue { get; private set; }
    public TweenLocalCalculateValue EatSizeValue { get; private set; }

    public MapCameraSetting CameraSetting
    {
        get => _cameraSetting; 
        set => SetMapCameraSetting(value);
    }

    /// <summary>
    /// Looks up the brain on Define.MainCam on first use and caches it. Unity's object truth check
    /// means a destroyed brain is looked up again.
    /// </summary>
    public CinemachineBrain CinemachineBrain => _cinemachineBrain = _cinemachineBrain ? _cinemachineBrain : Define.MainCam.GetComponent<CinemachineBrain>();
    private CinemachineBrain _cinemachineBrain;

    public TweenLocalCalculateValue TargetYOffsetValue { get; private set; }

    public Vector3 Damping
    {
        get => _composer.Damping;
        set => _composer.Damping = value;
    }
    
    private Vector3 _originOffset;
    private CinemachinePositionComposer _composer;
    private void Awake()
    {
        Confiner = GetComponent<CustomConfiner>();
        Camera = GetComponent<Unity.Cinemachine.CinemachineCamera>();
        _composer = Camera.GetComponent<CinemachinePositionComposer>();
        // The composer's offset at startup is kept as the base that TargetYOffsetValue adds to.
        _originOffset = _composer.TargetOffset;
        
        OrthographicSizeValue = new TweenLocalCalculateValue(Camera.Lens.OrthographicSize);
        OrthographicSizeValue.OnValueChanged += OnOrthographicSizeValueChanged;
        
        EatSizeValue = new TweenLocalCalculateValue(0);
        EatSizeValue.OnValueChanged += OnOrthographicSizeValueChanged;
        
        TargetYOffsetValue = new TweenLocalCalculateValue(0);
        TargetYOffsetValue.OnValueChanged += OnTargetYOffsetValueChanged;
    }

    private void OnTargetYOffsetValueChanged(float arg1, float value)
    {
        _composer.TargetOffset = _originOffset + new Vector3(0, value, 0);
    }
    
    private void OnOrthographicSizeValueChanged(float arg1, float value)
    {
        // Both tween values call this handler, so the lens size is always base plus eat size,
        // whichever of the two changed: 5 + 1.5 gives 6.5.
        Camera.Lens.OrthographicSize = OrthographicSizeValue.TweeningValue + EatSizeValue.TweeningValue;
    }

    public void SetConfiner(Collider2D targetCollider)
    {
        if (Confiner == null)
        {
            return;
        }
        Confiner.BoundingShape2D = targetCollider;
        Confiner.InvalidateBoundDamp();
    }

    private void SetMapCameraSetting(MapCameraSetting mapCameraSetting)
    {
        _cameraSetting = mapCameraSetting;
        switch (mapCameraSetting)
        {
            case MapCameraSetting.Default:
            case MapCameraSetting.Fixed:
            case MapCameraSetting.None:
                Camera.Follow = null;
                Camera.LookAt = null;
                break;
            case MapCameraSetting.FollowPlayer:
                Camera.Follow = PlayerManager.Local.Player.transform;
                Camera.LookAt = PlayerManager.Local.Player.transform;
                break;
            case MapCameraSetting.HalfBoundPlayer:
                Camera.Follow = halfBoundPlayerController.halfFollowTarget;
                Camera.LookAt = halfBoundPlayerController.halfFollowTarget;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(mapCameraSetting), mapCameraSetting, null);
        }
    }

    public void SetFollow(Transform follow)
    {
        // Applies only in FollowPlayer mode; other modes keep the target that SetMapCameraSetting
        // chose.
        if(_cameraSetting != MapCameraSetting.FollowPlayer) return;
        Camera.Follow = follow;
    }
    
    public void Teleport(Vector3 pos)
    {
        var originFollow = Camera.Follow;

        if (originFollow == null) return;
        
        // Telling Cinemachine the target jumped by this difference lets it shift its internal
        // state instead of damping across the gap. With no follow target, nothing moves.
        Camera.OnTargetObjectWarped(
            originFollow, 
            pos - originFollow.position
        );
        
        _composer.ForceCameraPosition(pos, Quaternion.identity);
    }

    public T GetCinemachineComponent<T>() where T : CinemachineComponentBase
    {
        return Camera.GetComponent<T>();
    }
}
