/*
 * Handles dance input on the owning client and reports it to the server. Every PlayerDance
 * subscribes to the shared dance actions, but only the local player's instance reacts. A button
 * press plays the animation locally and sends the index by command, and the server raises the
 * events. Index 0 means cancel, and CancelDanceFromMove sends it shortly after a move input.
 */
using System;
using Cysharp.Threading.Tasks;
using Data.Spec;
using Mirror;
using UnityEngine;
using System.Threading;
using UnityEngine.InputSystem;
using Random = UnityEngine.Random;

public class PlayerDance : NetworkBehaviour
{
    PlayerAnimation _playerAnimation;
    PlayerConditionController _playerConditionController;
    PlayerMove _playerMove;
    
    public event Action<bool> OnDanceEvent;
    public event Action<int> OnDanceButtonDownEvent;
    CancellationTokenSource _danceInputDelayToken;
    
    void Awake()
    {
        _playerMove = GetComponent<PlayerMove>();
        _playerConditionController = GetComponent<PlayerConditionController>();
        _playerAnimation = GetComponent<PlayerAnimation>();
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        
        // These subscribe to the shared Controls singleton, and OnDestroy removes them.
        Controls.Instance.Player.Dance1.performed += OnDance1ButtonDown;
        Controls.Instance.Player.Dance2.performed += OnDance2ButtonDown;
        Controls.Instance.Player.Dance3.performed += OnDance3ButtonDown;
        Controls.Instance.Player.GamePadDance.performed += OnGamepadDanceButtonDown;
    }

    void OnDestroy()
    {
        Controls.Instance.Player.Dance1.performed -= OnDance1ButtonDown;
        Controls.Instance.Player.Dance2.performed -= OnDance2ButtonDown;
        Controls.Instance.Player.Dance3.performed -= OnDance3ButtonDown;
        Controls.Instance.Player.GamePadDance.performed -= OnGamepadDanceButtonDown;
    }

    void OnDance1ButtonDown(InputAction.CallbackContext context)
    {
        // Every player's object receives these callbacks, so instances that are not the local
        // player return.
        if (!isLocalPlayer)
            return;
        
        if(context.canceled)
            return;
        
        OnDanceButtonDown(1);
    }
    
    void OnDance2ButtonDown(InputAction.CallbackContext context)
    {
        if (!isLocalPlayer)
            return;
        
        if(context.canceled)
            return;
        
        OnDanceButtonDown(2);
    }

    void OnDance3ButtonDown(InputAction.CallbackContext context)
    {
        if (!isLocalPlayer)
            return;
        
        if(context.canceled)
            return;
        
        OnDanceButtonDown(3);
    }

    void OnGamepadDanceButtonDown(InputAction.CallbackContext context)
    {
        if (!isLocalPlayer)
            return;

        if (context.canceled)
            return;
        
        // The int overload of Random.Range excludes the upper bound, so this picks 1, 2 or 3.
        OnDanceButtonDown(Random.Range(1, 4));
    }

    void OnDanceButtonDown(int index)
    {
        // Index 0 skips the trigger but still calls GoDance(0) and sends 0 to the server. A
        // non-zero index still calls GoDance and the command even when dancing is not allowed.
        if(index != 0)
        {
            if (_playerConditionController.IsCanDance)
            {
                _playerAnimation.DanceTrigger();
            }
        }
        
        _playerAnimation.GoDance(index);
        CmdOnDanceButtonDown(index);
    }
    
    public void CancelDance()
    {
        // Only the owning client sends the cancel command.
        if (_playerAnimation.isLocalPlayer)
            OnDanceButtonDown(0);
    }

    public void CancelDanceFromMove(InputAction.CallbackContext context)
    {
        if (this == false)
            return;

        // Releasing the input aborts a pending cancel.
        if (context.canceled)
        {
            _danceInputDelayToken?.Cancel();
            return;
        }

        if (!context.performed)
            return;

        // Each performed input restarts the 0.01-second timer. Linking to destroyCancellationToken
        // stops the timer when the object is destroyed.
        _danceInputDelayToken?.Cancel();
        _danceInputDelayToken = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        InputDelayAsync(_danceInputDelayToken.Token).Forget();
    }

    async UniTask InputDelayAsync(CancellationToken token)
    {
        await UniTask.WaitForSeconds(0.01f, cancellationToken: token);
        CancelDance();
    }

    [Command]
    void CmdOnDanceButtonDown(int index)
    {
        OnDanceButtonDownEvent?.Invoke(index);
        OnDanceEvent?.Invoke(index != 0);
    }
}
