/*
 * Runs a button-mash minigame in which the local player alternates left and right input to fill a
 * gauge. The server side calls StartWriggle, which marks the component busy and sends
 * TargetStartWriggle to clients; only the local player's copy configures the camera, shows the
 * gauge UI and starts WriggleTask. WriggleTask decays progress every frame while OnMovePerformed
 * raises it on each change of direction, and the task ends through StopWriggle at full progress or
 * WriggleFail when the held item is lost. Both end paths undo the camera locally and then report
 * to the server through a command that clears the sweat visual and raises the end events.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

public class PlayerWriggle : NetworkBehaviour
{
    /// <summary>
    /// Free-standing point the camera follows during the minigame, repositioned each frame by
    /// WriggleTask.
    /// </summary>
    private Transform _wriggleCameraTransform;
    
    private const float WriggleDuration = 0.1f;
    
    private bool _isWriggling;
    /// <summary>
    /// Progress runs from -1 to 1 and the gauge shows it as (progress + 1) / 2, so a fresh start at
    /// 0 shows a half-full gauge.
    /// </summary>
    private float _wriggleProgress;

    public bool IsWriggling
    {
        get => _isWriggling;
        // Keeps the animator's wriggle flag in step with the state, so every assignment also
        // drives the animation.
        private set
        {
            _isWriggling = value;
            _playerAnimation.SetIsWriggle(value);
        }
    }

    private float _wriggleTimeRatio = 1f;
    private float _wriggleStrength = 0.1f;
    
    private float _wriggleCameraRatio = 0.7f;
    
    private System.Action _onWriggleEnd;
    public event System.Action OnWriggleEnd;

    public event System.Action<float> OnWriggleGaugeUpdate;

    LocalCalculatedValue.Calculator _orthographicSizeCalculator;
    LocalCalculatedValue.Calculator _targetYOffsetCalculator;

    private float _orthographicSizeValue;
    private float _targetYOffsetValue;
    
    PlayerAnimation _playerAnimation;
    Player _player;
    
    private System.Threading.CancellationTokenSource _wriggleCts;
    
    private void Awake()
    {
        _wriggleCameraTransform = new GameObject("WriggleCamera").transform;
        
        _playerAnimation = GetComponent<PlayerAnimation>();
        _player = GetComponent<Player>();
        
        // Subscribes for the object's lifetime; OnDestroy removes the handler so the singleton
        // input map keeps no dead reference.
        Controls.Instance.Player.Move.performed += OnMovePerformed;
    }

    private void OnDestroy()
    {
        Controls.Instance.Player.Move.performed -= OnMovePerformed;
    }

    bool _isPreviousDirectionIsLeft;
    
    void OnMovePerformed(InputAction.CallbackContext context)
    {
        // A zero x counts as right, so only strictly negative input is left.
        bool isNowDirectionIsLeft = context.ReadValue<Vector2>().x < 0f;
        
        // Only a change of direction counts as a press, so holding one side or repeating it adds
        // nothing and the player must alternate.
        if (isNowDirectionIsLeft == _isPreviousDirectionIsLeft)
            return;
        
        _isPreviousDirectionIsLeft = isNowDirectionIsLeft;
        OnWriggleButtonDown(isNowDirectionIsLeft);
    }
    
    private bool _isSweating = true;
    
    public void StartWriggle(WriggleInfo wriggleInfo, System.Action onWriggleEnd)
    {
        // A second start while active is ignored, so the first caller's end callback is kept.
        if(IsWriggling) return;

        if (_player.PlayerController.PlayerType == PlayerType.AI)
        {
            return;
        }
        
        IsWriggling = true;
        // Stored for CmdStopWriggle; the failure path does not invoke it.
        _onWriggleEnd = onWriggleEnd;
        TargetStartWriggle(wriggleInfo);
    }

    private bool _isNoNeedHeld;
    
    [ClientRpc]
    public void TargetStartWriggle(WriggleInfo wriggleInfo)
    {
        // The RPC reaches every client, but only the owning player's client runs the minigame.
        if(_player.isLocalPlayer == false) return;
        
        IsWriggling = true;
        // Reset to right so that the first left input counts as a press while a first right input
        // does not.
        _isPreviousDirectionIsLeft = false;
        
        _wriggleStrength = wriggleInfo.PlayerWriggleStrength;
        _wriggleTimeRatio = wriggleInfo.WriggleTimeRatio;
        _wriggleCameraRatio = wriggleInfo.CameraRatio;
        
        _orthographicSizeValue = wriggleInfo.OrthographicSizeValue;
        _targetYOffsetValue = wriggleInfo.TargetYOffsetValue;
        
        _isNoNeedHeld = wriggleInfo.IsNoNeedHeld;
        _isSweating = wriggleInfo.IsSweating;
        
        // Each calculator fixes its camera value while registered; CameraOut removes these same
        // instances.
        _orthographicSizeCalculator = new LocalCalculatedValue.Calculator(this, _orthographicSizeValue, CalculateTypeEnum.Fix, CalculatorOrderType.Default);
        _targetYOffsetCalculator = new LocalCalculatedValue.Calculator(this, _targetYOffsetValue, CalculateTypeEnum.Fix,  CalculatorOrderType.Default);
        Define.CinemachineCamera.OrthographicSizeValue.AddCalculator(_orthographicSizeCalculator, 0.2f);
        Define.CinemachineCamera.TargetYOffsetValue.AddCalculator(_targetYOffsetCalculator, 0.3f);
        
        Define.CinemachineCamera.SetFollow(_wriggleCameraTransform);
        
        // Only a host adds the sweat visual here; removal happens in the server commands.
        if(NetworkServer.active && _isSweating) _player.PlayerObjectController.VisualController.AddVisualState(VisualState.Sweat, this);

        WriggleTask().Forget();
    }

    [Command(requiresAuthority = false)]
    private void CmdStopWriggle()
    {
        if(_isSweating) _player.PlayerObjectController.VisualController.RemoveBySource(this);
        
        IsWriggling = false;
        _onWriggleEnd?.Invoke();
        OnWriggleEnd?.Invoke();
    }

    public void StopWriggle()
    {
        if (!IsWriggling) return;
        // Cancelling stops WriggleTask's pending yield before the UI and camera are torn down.
        _wriggleCts?.Cancel();
        
        MonoSingleton<WiggleUI>.Instance.Hide();
        CameraOut();
        // Cleared locally before the command so the input handler and gauge updates stop at once.
        IsWriggling = false;
        
        CmdStopWriggle();
    }
    
    [Command(requiresAuthority = false)]
    private void CmdWriggleFail()
    {
        // Unlike CmdStopWriggle, this raises only the public event and not the callback given to
        // StartWriggle.
        if(_isSweating) _player.PlayerObjectController.VisualController.RemoveBySource(this);
        
        IsWriggling = false;
        OnWriggleEnd?.Invoke();
    }
    
    public void WriggleFail()
    {
        if (!IsWriggling) return;
        _wriggleCts?.Cancel();
        
        MonoSingleton<WiggleUI>.Instance.Hide();
        CameraOut();
        IsWriggling = false;
        
        CmdWriggleFail();
    }

    public void CameraOut()
    {
        Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculator(_orthographicSizeCalculator, 0.5f);
        Define.CinemachineCamera.TargetYOffsetValue.RemoveCalculator(_targetYOffsetCalculator, 0.5f);
        
        // Only the owner's non-AI camera is pointed back at the player; the calculators above are
        // removed in every case.
        if(_player.isOwned && _player.PlayerController.PlayerType != PlayerType.AI)
            Define.CinemachineCamera.SetFollow(_player.transform);
    }

    private async UniTask WriggleTask()
    {
        // Replaces any earlier loop's source; linking to destroyCancellationToken also ends the
        // loop when the object is destroyed.
        _wriggleCts?.Cancel();
        _wriggleCts =
            System.Threading.CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        MonoSingleton<WiggleUI>.Instance.Show();
        _wriggleProgress = 0;
        
        Transform rootEntityTransform = transform.root;
        
        while (IsWriggling || _wriggleCts.Token.IsCancellationRequested)
        {
            await UniTask.Yield(_wriggleCts.Token);
            
            // Success is checked before the held-item check, so reaching 1 wins even on the frame
            // the item is dropped.
            if(_wriggleProgress >= 1)
            {
                StopWriggle();
                return;
            }
            
            // Losing the held item fails the minigame unless the start info waived that
            // requirement.
            if(!_player.Item.IsHeld && !_isNoNeedHeld)
            {
                WriggleFail();
                return;
            }
            
            MonoSingleton<WiggleUI>.Instance.UpdateWriggleGauge((_wriggleProgress + 1) / 2);
            OnWriggleGaugeUpdate?.Invoke((_wriggleProgress + 1) / 2);
            // Places the camera point between the player center and the root object; a ratio of
            // 0.7 puts it 70% of the way toward the root.
            _wriggleCameraTransform.position = 
                Vector2.Lerp(_player.CenterPos, (Vector2)rootEntityTransform.position, _wriggleCameraRatio);
        
            if (_wriggleProgress > -1)
            {
                // Decay scales with frame time: with ratio 1, progress falls by 1 per second, so a
                // strength of 0.1 needs more than ten alternating presses per second to gain
                // ground; it stops once it reaches -1.
                _wriggleProgress -= Time.deltaTime * _wriggleTimeRatio;
            }
        }
    }

    private void OnWriggleButtonDown(bool isLeft)
    {
        if(!IsWriggling) return;
        if(!_player.isLocalPlayer) return;
        
        _wriggleProgress += _wriggleStrength;
        _playerAnimation.Wriggle();

        MonoSingleton<WiggleUI>.Instance.UpdateLastDirection(isLeft);
    }
    
    public void ForceWriggleGaugeUpdate(float gaugeValue)
    {
        if (!IsWriggling) return;
        // Maps a 0-to-1 gauge value back to progress, e.g. 0.75 becomes 0.5, clamped to the valid
        // range.
        _wriggleProgress = Mathf.Clamp(gaugeValue * 2 - 1, -1f, 1f);
        
        MonoSingleton<WiggleUI>.Instance.UpdateWriggleGauge((_wriggleProgress + 1) / 2);
        OnWriggleGaugeUpdate?.Invoke((_wriggleProgress + 1) / 2);
    }

    [TargetRpc]
    public void TargetAddWriggleBoost(NetworkConnection target, float delta)
    {
        if (!IsWriggling) return;
        // Adds a boost from the server, clamped so progress stays within -1 to 1.
        _wriggleProgress = Mathf.Clamp(_wriggleProgress + delta, -1f, 1f);
    }
}
