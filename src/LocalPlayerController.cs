/*
 * Turns the local player's input into actions and aim each frame. Button callbacks from the shared
 * Player action map arrive through Controls.IPlayerActions and go to the player's IPlayerInput
 * components. Update polls the mouse or gamepad sticks to build an aim point, which auto-aim may
 * replace with the nearest enemy. The result is written to Define.MousePos and turned into a look
 * direction for PlayerWatching. A static scene hook enables or disables the action map,
 * independent of any instance.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System;
using ZLinq;
using Data.Weapons;
using Helpers;
using UnityEngine.SceneManagement;

public class LocalPlayerController : BasePlayerController, Controls.IPlayerActions
{
    private Vector2 _mousePos;
    private Vector2 _centerPos;
    private static bool _isBossWave;
    private bool _wasCharging;
    private float _lastThrowTime;
    private const float _throwAutoAimDelay = 0.2f;
    private Vector2 _gamePadLookPos;

    /// <summary>
    /// Runs once at game start, so the scene hook is registered a single time for all instances.
    /// </summary>
    [RuntimeInitializeOnLoadMethod]
    static void Initialize()
    {
        SceneManager.sceneLoaded += OnSceneLoaded;
    }

    private Vector2 _debugAdjustedMousePos = Vector2.zero;
    private Vector2 _debugMousePos = Vector2.zero;

    /// <summary>
    /// Holds the player's IPlayerInput components. The callbacks below look one up by type and pass
    /// it the raw context.
    /// </summary>
    private InputReader<IPlayerInput>  _playerInputReader = new();
    public LocalPlayerController(PlayerController playerController) : base(playerController)
    {
        // Makes this instance the receiver for the shared Player action map, and Dispose clears
        // it. Only the most recently built local controller gets callbacks.
        Controls.Instance.Player.SetCallbacks(this);
        
        IPlayerInput[] inputs = playerController.GetComponents<IPlayerInput>();
        foreach (var iPlayerInput in inputs)
        {
            _playerInputReader.AddInput(iPlayerInput);
        }
        
        // PlayerController.Awake turns PlayerInput off, and only a local controller turns it back
        // on.
        playerController.PlayerInput.enabled = true;
    }
    
    private static void OnSceneLoaded(Scene scene, LoadSceneMode loadSceneMode)
    {
        // Additive loads are skipped, so loading an extra scene on top leaves the map state and
        // the day-cycle subscription as they were.
        if(loadSceneMode == LoadSceneMode.Additive) 
            return;
        
        if (SceneLoader.IsPlayerScene)
        {
            Controls.Instance.Player.Enable();
            if (DayCycleManager.IsExist)
            {
                // This subscribes again on each non-additive player scene load, and Dispose
                // removes it.
                DayCycleManager.Instance.OnStatusChanged += OnStatusChanged;
            }
        }
        else
        {
            Controls.Instance.Player.Disable();
        }
    }

    private static void OnStatusChanged(DayCycleType dayCycleType)
    {
        _isBossWave = dayCycleType == DayCycleType.Night && WaveManager.Instance.CurrentWaveInfo.IsBossWave;
    }

    public override void Update()
    {
        // Nothing is aimed or published until the local player exists, since the steps below read
        // its position.
        if (!PlayerManager.IsLocalPlayerInitialized)
        {
            return;
        }

        WatchingUpdate();

        // Publishes the player centre under the global shader property cached in PlayerPos, for
        // any shader that reads _PlayerPos.
        Shader.SetGlobalVector(PlayerPos, PlayerController.Player.CenterPos);
    }

    private Vector2 PredictMonsterMovement(Entity monsterEntity, float time = 1f)
    {
        Vector2 monsterCenter = monsterEntity.CenterPos;
        if((monsterEntity.TryGetComponent(out RigidBodyMove rigidBodyMove)))
        {
            return monsterCenter + rigidBodyMove.velocity * time;
        }
        return monsterCenter;
    }

    // 플레이어 마우스 조준
    public void WatchingUpdate()
    {
        // Builds the manual aim point in _mousePos and remembers the player centre in _centerPos,
        // and both persist between frames. With a locked direction, the aim point is carried along
        // by the player's movement since the last frame, so its offset holds. For example, a
        // player moving from (0,0) to (1,0) shifts an aim point at (3,2) to (4,2).
        switch (InputManager.InputType.Value)
        {
            case InputType.KeyboardAndMouse:
                if (PlayerController.PlayerWatching.IsLockedDirection)
                {
                    Vector2 playerMove = PlayerController.Player.CenterPos - _centerPos;
                    _centerPos = PlayerController.Player.CenterPos;

                    _mousePos += playerMove;
                }
                else
                {
                    _mousePos = Define.MainCam.ScreenToWorldPoint(Input.mousePosition);
                    _centerPos = PlayerController.Player.CenterPos;
                }
                break;
            case InputType.Gamepad:
                if (PlayerController.PlayerWatching.IsLockedDirection)
                {
                    Vector2 playerMove = PlayerController.Player.CenterPos - _centerPos;
                    _centerPos = PlayerController.Player.CenterPos;

                    _mousePos += playerMove;
                }
                else
                {
                    bool isCharging = PlayerController.Player.PlayerThrow.IsCharging;
                    
                    // When a charge starts, the old stick offset is dropped, so the throw aims at
                    // the player centre until the throw stick moves.
                    if (isCharging && !_wasCharging)
                    {
                        _gamePadLookPos = Vector2.zero;
                    }
                    _wasCharging = isCharging;
                    
                    if (isCharging)
                    {
                        Vector2 throwdir = Controls.Instance.Player.GamepadThrow.ReadValue<Vector2>();
                        float range = PlayerController.Player.PlayerThrow.GetThrowRange();
                        // The stick's tilt scales the throw range. A half tilt of (0.5,0) with a
                        // range of 6 gives an offset of (3,0).
                        _gamePadLookPos = throwdir * range;
                    }
                    else
                    {
                        // Both sticks are scaled by 5, so the 0.05 threshold below is a raw tilt
                        // of 0.01. The right stick wins over Look. If neither passes the
                        // threshold, the last offset is kept, so the aim holds when the sticks are
                        // released.
                        Vector2 moveDir = Controls.Instance.Player.Look.ReadValue<Vector2>() * 5;
                        Vector2 lookRightDir = Controls.Instance.Player.LookRight.ReadValue<Vector2>() * 5;

                        if (lookRightDir.magnitude > 0.05f)
                        {
                            _gamePadLookPos = lookRightDir;
                        }
                        else if (moveDir.magnitude > 0.05f)
                        {
                            _gamePadLookPos = moveDir;
                        }
                    }

                    _mousePos = PlayerController.Player.CenterPos + _gamePadLookPos;
                    _centerPos = PlayerController.Player.CenterPos;

                }
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
        
        
        // 적 자동 조준.
        Player p = PlayerController.Player;
        // Auto-aim applies only when it is enabled in settings and no throw is charging. It also
        // needs a current weapon that is not a mace and a living player; otherwise SetMousePos
        // uses the manual aim.
        if (Setting.Settings.IsAutoAimingEnabled && !p.PlayerThrow.IsCharging)
        {
            NetworkWeapon currentWeapon = p.WeaponHandler.CurrentWeapon;
            if (currentWeapon is not null && !currentWeapon.Data.Type.HasAnyFlag(WeaponType.Mace) && !p.IsDead)
            {
                // For 0.2 seconds after a throw nothing writes Define.MousePos, so the previous
                // aim point stays, whether it came from auto-aim or manual aim. A _lastThrowTime
                // of zero means no throw has happened yet.
                if (Time.time - _lastThrowTime >= _throwAutoAimDelay || _lastThrowTime == 0f)
                {
                    if (p == false)
                        return;
                    if (p.WeaponHandler.CurrentWeapon == false)
                        return;

                    // The search radius is the attack range plus 1, but never under 4. An attack
                    // range of 2 gives 4, and 5 gives 6.
                    float range = Mathf.Max(p.Attack.AttackRange + 1f, 4f);
                    var monsters = EntitySearcher.FindClosestLivingEntityAndPosition(EntityType.Enemy, range, p.CenterPos);

                    if (!monsters.Any())
                    {
                        // Falls back to the player's own attack targets only when no enemy is in
                        // range.
                        monsters = EntitySearcher.FindClosestLivingEntityAndPosition(p.AttackTargets, range, p.CenterPos);
                    }

                    var firstMonster = monsters.FirstOrDefault();
                    Vector2 detectedPoint = Vector2.zero;
                    if (firstMonster.Key is LivingEntity entity && entity.RootCollider != null)
                    {
                        // Aims at the collider point nearest the player rather than the entity's
                        // centre, so large targets are aimed at their near edge.
                        detectedPoint = entity.RootCollider.ClosestPoint(p.CenterPos);
                    }

                    // Vector2.zero is handled as no result. The collider point is used only when
                    // it is non-zero and inside range; otherwise the position from the search is
                    // used. If that is also zero or out of range, manual aim takes over.
                    Vector2 targetPos = (detectedPoint != Vector2.zero && Vector2.Distance(detectedPoint, p.CenterPos) < range) ? detectedPoint : firstMonster.Value;
                    if (targetPos != Vector2.zero && Vector2.Distance(p.CenterPos, targetPos) <= range)
                    {
                        Define.MousePos = targetPos;
                        // Red marks the direction indicator as locked by auto-aim, and SetMousePos
                        // turns it back to white.
                        p.PlayerObjectController.WatchingDirectionUI.SetColor(Color.red);
                    }
                    else
                    {
                        SetMousePos();
                    }
                }
            }
            else
            {
                SetMousePos();
            }
        }
        else
        {
            SetMousePos();
        }
        
        // The direction is measured from the centre recorded above in this frame.
        Vector2 lookDir = Define.MousePos - _centerPos;
        PlayerController.PlayerWatching.SetLookPos(lookDir);
    }

    /// <summary>
    /// Copies the manual aim point into Define.MousePos, using the same value for both input types.
    /// Any other input type leaves Define.MousePos unchanged, but the indicator still turns white.
    /// </summary>
    void SetMousePos()
    {
        switch (InputManager.InputType.Value)
        {
            case InputType.KeyboardAndMouse:
                Define.MousePos = _mousePos;
                break;
            case InputType.Gamepad:
                Define.MousePos = _mousePos;
                break;
        }
        PlayerController.Player.PlayerObjectController.WatchingDirectionUI.SetColor(Color.white);
    }

    public void OnMove(InputAction.CallbackContext context)
    {
        // Move events that arrive while PlayerController is missing or disabled are dropped.
        if(PlayerController == null)
            return;
        
        if(!PlayerController.enabled)
            return;
        
        _playerInputReader.GetInput<PlayerMove>().OnInput(context);
    }

    public void OnAttack(InputAction.CallbackContext context)
    {
       _playerInputReader.GetInput<PlayerAttack>().OnInput(context);
    }

    public void OnPickup(InputAction.CallbackContext context)
    {
        // Pickup, drop, throw and pick-and-drop all go to PlayerItemHolderController with their
        // raw context.
        _playerInputReader.GetInput<PlayerItemHolderController>().OnInput(context);
    }

    public void OnDrop(InputAction.CallbackContext context)
    {
        _playerInputReader.GetInput<PlayerItemHolderController>().OnInput(context);
    }

    public void OnThrowCharge(InputAction.CallbackContext context)
    {
        _playerInputReader.GetInput<PlayerThrow>().OnInput(context);
    }
    public void OnKick(InputAction.CallbackContext context)
    {
        _playerInputReader.GetInput<PlayerKick>().OnInput(context);
    }

    public void OnReload(InputAction.CallbackContext context)
    {
        _playerInputReader.GetInput<PlayerReload>().OnInput(context);
    }

    public void OnRoll(InputAction.CallbackContext context)
    {
        _playerInputReader.GetInput<PlayerRoll>().OnInput(context);
    }

    public void OnEat(InputAction.CallbackContext context)
    {
        _playerInputReader.GetInput<PlayerEat>().OnInput(context);
    }

    public void OnGamepadThrow(InputAction.CallbackContext context)
    {
    }
    public void OnThrowCancel(InputAction.CallbackContext context)
    {
    }

    public void OnThrow(InputAction.CallbackContext context)
    {
        if (context.performed)
        {
            // Only a performed throw starts the auto-aim pause, but every phase is still
            // forwarded.
            _lastThrowTime = Time.time;
        }
        _playerInputReader.GetInput<PlayerItemHolderController>().OnInput(context);
    }

    /// <summary>
    /// Look and LookRight are polled directly in WatchingUpdate instead of handled here.
    /// </summary>
    public void OnLook(InputAction.CallbackContext context)
    {
    }

    /// <summary>
    /// Dance buttons are handled by PlayerDance's own subscriptions to the same actions.
    /// </summary>
    public void OnDance1(InputAction.CallbackContext context)
    {
    }

    public void OnDance2(InputAction.CallbackContext context)
    {
    }

    public void OnDance3(InputAction.CallbackContext context)
    {
    }

    public void OnFlinch(InputAction.CallbackContext context)
    {
    }

    public void OnWriggle(InputAction.CallbackContext context)
    {
    }

    public override void Dispose()
    {
        // Clears the callbacks so the action map stops calling a disposed controller.
        Controls.Instance.Player.SetCallbacks(null);

        if (DayCycleManager.IsExist)
        {
            // The handler is static, so this removes one of the subscriptions that OnSceneLoaded
            // added.
            DayCycleManager.Instance.OnStatusChanged -= OnStatusChanged;
        }
    }

    public void OnGamePadDance(InputAction.CallbackContext context)
    {
    }

    public void OnPickAndDrop(InputAction.CallbackContext context)
    {
        _playerInputReader.GetInput<PlayerItemHolderController>().OnInput(context);
    }
    
    /// <summary>
    /// Looked up once for all instances, so no string lookup happens each frame.
    /// </summary>
    private static readonly int PlayerPos = Shader.PropertyToID("_PlayerPos");

    public void OnLookRight(InputAction.CallbackContext context)
    {
    }
}
