/*
 * Turns attack input into weapon attacks for a networked player. A press sets a held flag and a
 * pending-press buffer, and OnAttackButtonDown runs a chain of checks before starting the current
 * weapon's attack, animation and server-side arc status. LateUpdate retries a buffered press every
 * frame and re-arms it for auto attack. Animation event methods forward to the weapon from
 * WeaponHandler and add or remove the Attack state. The class also keeps the shot point scaled to
 * WeaponScale, sets attack range from stats, and has the server create a hand punch weapon whose
 * reference clients request through a Command and TargetRpc pair.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Attacks;
using Data.Items;
using Data.Weapons;
using CyvaVan.Data;
using Mirror;
using Setting;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.Serialization;
using UnityEngine.VFX;
using _02.Scripts.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(PlayerAnimation))]
[RequireComponent(typeof(PlayerArcAttack))]
public class PlayerAttack : NetworkBehaviour, IPlayerInput
{
    [Header("AnimationAngleLimit")]
    [SerializeField]
    private float minAnimationAngle;
    [SerializeField]
    private float maxAnimationAngle;
    [SerializeField]
    private float attackArc;
    [SerializeField]
    private float tempRange;
    [SerializeField]
    private float tempArc;
    
    [HideInInspector]
    public PlayerAnimation playerAnimation;
    [HideInInspector]
    public HologramHandControllerController HologramHandControllerController;
    
    private Vector3 _shotTransformOffset;

    /// <summary>
    /// The setter reapplies weapon info, so the shot point moves as soon as the offset changes.
    /// </summary>
    public Vector3 ShotTransformOffset
    {
        get => _shotTransformOffset;
        set
        {
            _shotTransformOffset = value;
            ApplyWeaponInfo();
        }
    }
    
    private float _weaponScale = 1f;

    public float WeaponScale
    {
        get => _weaponScale;
        set
        {
            _weaponScale = value;
            ApplyWeaponInfo();
        }
    }

    /// <summary>
    /// Resets the shot point to its local offset, then scales its world offset from the weapon
    /// sprite by _weaponScale. Because the local position is reset first, the per-frame calls from
    /// Update do not compound the scaling.
    /// </summary>
    private void ApplyWeaponInfo()
    {
        var weaponSpriteRenderer = _player.WeaponHandler.WeaponSpriteRenderer;
        
        if(HologramHandControllerController != null)
            HologramHandControllerController.ChangeWeaponRendererScale(_weaponScale);
        
        shotTransform.localPosition = _shotTransformOffset;
        
        Vector3 originPos = weaponSpriteRenderer.transform.position;
        Vector3 direction = shotTransform.position - originPos;
        weaponSpriteRenderer.transform.localScale = new Vector3(_weaponScale, _weaponScale, 1);
        
        // Example: if the reset shot point is 0.5 units right of the sprite and the scale is 2, it
        // ends 1.0 unit right, matching the enlarged sprite.
        shotTransform.position = originPos + direction * _weaponScale;
    }

    public Transform shotTransform;
    public Transform shellTransform;
    public Transform magTransform;
    [FormerlySerializedAs("hand")]
    public Transform handTransform;
    [FormerlySerializedAs("hand")]
    public Transform leftHandTransform;
    
    [SerializeField] private RemainingBulletUI remainingBulletUI;
    public RemainingBulletUI RemainingBulletUI => remainingBulletUI;
    
    /// <summary>
    /// Set on the server in OnPlayerInitialized and on clients in TargetRpcSetPlayerInitializeData.
    /// </summary>
    public Items.Punch HandWeapon { get; private set; }

    #region Flamethrower

    private PlayerConditionController _conditionController;
    private Player _player;
    private PlayerReload _playerReload;
    private WeaponHandler _weaponHandler;
    /// <summary>
    /// Reset to zero on a press, on reload completion and on charge changes. OnAttackButtonDown
    /// blocks a charging weapon only while this is above zero.
    /// </summary>
    private float _autoAttackTimer;
    #endregion

    #region Attack

    public bool IsAttackButtonHeld => _isAttackButtonHeld;
    private bool _isAttackButtonHeld;
    /// <summary>
    /// Reads go to the animator. Writes apply only on the owning instance, so non-owners ignore
    /// them.
    /// </summary>
    public float AttackCount
    {
        get
        {
            return playerAnimation.GetAttackCount();
        }
        set
        {
            if (isOwned)
                playerAnimation.SetAttackCount(value);
        }
    }

    [NonSerialized]
    public ChargeWeapon ChargeWeapon;
    public PlayerArcAttack ArcAttack { get; private set; }
    public event Action<bool> OnChargeStateChangeEvent;

    #endregion

    #region AttackValue
    [SerializeField]
    private float attackRange = 1.69f;
    public NetworkWeapon PlayerWeapon => _weaponHandler.CurrentWeapon;
    public float AttackRange => attackRange;
    public float AttackArc => attackArc;
    public bool IsAttack { get; set; }
    /// <summary>
    /// Pending press. It is set at the start of every OnAttackButtonDown attempt and cleared when
    /// an attack starts, when a charging weapon blocks it, or on button release. While it stays
    /// set, LateUpdate retries the press each frame.
    /// </summary>
    private bool _isAttackButtonDownBuffer;

    #endregion

    #region Event

    public event Action OnSmashEvent;
    public event Action OnAttack;

    #endregion

    #region Init

    private void Awake()
    {
        _player = GetComponent<Player>();
        _conditionController = GetComponent<PlayerConditionController>();
        ArcAttack = GetComponent<PlayerArcAttack>();
        _weaponHandler = GetComponent<WeaponHandler>();
        playerAnimation = GetComponent<PlayerAnimation>();
        _playerReload = GetComponent<PlayerReload>();
        HologramHandControllerController = GetComponentInChildren<HologramHandControllerController>();
        
        _player.ScaleController.OnScaleChanged += ApplyScale;
        _player.OnPlayerInitialized += OnPlayerInitialized;
        _playerReload.OnReloadCompleted += OnReloadCompleted;
        // After a weapon change, the hologram hand is given the new shell and magazine local
        // positions.
        _weaponHandler.OnWeaponChanged += (NetworkWeapon weapon) =>
        {
            HologramHandControllerController?.SetWeaponInfo(shellTransform.localPosition, magTransform.localPosition);
        };
    }

    private void OnDestroy()
    {
        if (_playerReload != null)
        {
            _playerReload.OnReloadCompleted -= OnReloadCompleted;
        }
    }

    /// <summary>
    /// If the button is still held with auto aiming on, re-arming the buffer lets LateUpdate fire
    /// again without a new press.
    /// </summary>
    public void OnReloadCompleted()
    {
        PlayerWeapon.OnReloadEnd();
        if (!_isAttackButtonHeld || !Settings.IsAutoAimingEnabled)
            return;
        
        _autoAttackTimer = 0;
        _isAttackButtonDownBuffer = true;
    }

    #endregion

    /// <summary>
    /// Every instance ticks its weapon, but only the local player reapplies shot point and sprite
    /// scale.
    /// </summary>
    private void Update()
    {
        if (PlayerWeapon)
        {
            PlayerWeapon.OnUpdate();
        }

        if (!_player.isLocalPlayer)
            return;
        
        
        ApplyWeaponInfo();
    }

    /// <summary>
    /// The buffered retry runs first. The auto-attack block below only sets the buffer, so a held
    /// auto attack fires on the next frame's LateUpdate.
    /// </summary>
    private void LateUpdate()
    {
        if (_isAttackButtonDownBuffer)
        {
            OnAttackButtonDown();
        }

        if (_isAttackButtonHeld &&
            Settings.IsAutoAttackEnabled &&
            PlayerWeapon != null &&
            PlayerWeapon.CanAttack &&
            !PlayerWeapon.Data.IsLongAttack &&
            _conditionController.CanAttack)
        {
            // A weapon that is charging is not re-pressed, so holding keeps the charge going.
            if (ChargeWeapon == null || !ChargeWeapon.IsCharging)
            {
                _isAttackButtonDownBuffer = true;
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        try
        {
            var direction = _player.Watching.IsWatchingLeft ? Vector2.left : Vector2.right;
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// 입력값을 받아오면 실행되는 함수
    /// </summary>
    public void OnInput(InputAction.CallbackContext context)
    {
        // Unity's overloaded equality is true for a destroyed component, so late input callbacks
        // stop here.
        if (this == null)
            return;

        // A press counts only when the pointer is not over an Overlay-tagged UI element.
        if (context.performed && !CheckUIFocus())
        {
            // While a throw charges, only the held flag is recorded; the release still runs
            // OnAttackButtonUp.
            if (_player.PlayerThrow.IsCharging)
            {
                _isAttackButtonHeld = true;
                return;
            }

            OnAttackButtonDown();
            _isAttackButtonHeld = true;
            _autoAttackTimer = 0f;
            // OnAttackButtonDown already uses a held item on a fresh press, so the rest is skipped
            // when a holder exists.
            if (_player.Item.Holder != null) return;
            
            if (!_player.isLocalPlayer)
                return;

            if (!_player.PlayerThrow.IsCharging)
                _player.ItemHolderController.Use();
        }
        else if (context.canceled)
        {
            _isAttackButtonHeld = false;
            OnAttackButtonUp();
        }
    }

    /// <summary>
    /// Revives keep the existing hand weapon. On the server a punch is taken from the network pool
    /// under the player's Center and given the "Item_Hand" data; clients ask the server for it
    /// instead.
    /// </summary>
    private void OnPlayerInitialized(Player player, bool isRevive)
    {
        if (isRevive) return;
        
        if (isServer)
        {
            // Setting Default HandWeapon
            var handWeaponData = Database.Search<Data.Items.Item>("Item_Hand");

            var punchWeapon = NetworkPoolManager.Get(Item.HandItemPrefab.Value, _player.CenterPos, Quaternion.identity, _player.Center) as Items.Punch;
            if (punchWeapon == null)
            {
                Debug.LogError("Failed to get hand weapon from NetworkPoolManager");
                // Returning leaves HandWeapon unset, so a later client request logs an error and
                // gets no reply.
                return;
            }
            
            HandWeapon = punchWeapon;
            Weapon weaponData = Database.Search<Weapon>(handWeaponData.Id);
            
            // Set data after instantiation
            HandWeapon.Data = weaponData;
            HandWeapon.SetPlayer(_player);
        }
        else
        {
            GetPlayerInitializeData();
        }
    }

    /// <summary>
    /// requiresAuthority = false lets any client call this, and Mirror fills sender with the
    /// caller's connection so the reply reaches only that client.
    /// </summary>
    [Command(requiresAuthority = false)]
    void GetPlayerInitializeData(NetworkConnectionToClient sender = null)
    {
        if (HandWeapon == null)
        {
            Debug.LogError("HandWeapon is null in GetPlayerInitializeData");
            return;
        }
        
        // The data Id is sent with the reference so the client can look up the same Weapon data
        // locally.
        TargetRpcSetPlayerInitializeData(sender, HandWeapon, HandWeapon.Data.Id);
    }

    [TargetRpc]
    void TargetRpcSetPlayerInitializeData(NetworkConnection target, NetworkWeapon weapon, string weaponID)
    {
        // The cast yields null if the reference does not arrive as a Punch, and the client then
        // keeps no hand weapon.
        var punchWeapon = weapon as Items.Punch;
        if (punchWeapon == null)
        {
            Debug.LogError("Hand weapon is null in TargetRpcSetPlayerInitializeData");
            return;
        }
        
        HandWeapon = punchWeapon;
        Weapon weaponData = Database.Search<Weapon>(weaponID);
        
        // Set data after instantiation
        HandWeapon.Data = weaponData;
        HandWeapon.SetPlayer(_player);
    }

    /// <summary>
    /// 무기를 리셋함
    /// </summary>
    public void ResetWeapon()
    {
        HandWeapon?.SetPlayer(_player);
    }

    /// <summary>
    /// 공격버튼이 눌릴때 사용되는 함수
    /// </summary>
    public void OnAttackButtonDown()
    {
        // Only a fresh press uses the held item; buffered retries skip it, so an item is not
        // reused every frame.
        if (!_isAttackButtonDownBuffer && _player.Item?.Holder != null)
            _player.ItemHolderController.Use();
        
        // Without an active client the buffer is left unchanged.
        if (!NetworkClient.active) return;
        _isAttackButtonDownBuffer = true;
        if (PlayerWeapon == null) 
            return;

        if (!_conditionController.CanAttack)
            return;

        if (_player.IsFreeze)
            return;

        if (_player.PlayerThrow.IsCharging)
            return;

        // A charging weapon drops the press outright instead of retrying it.
        if (ChargeWeapon != null && ChargeWeapon.IsCharging && _autoAttackTimer > 0)
        {
            _isAttackButtonDownBuffer = false;
            return;
        }

        if (PlayerWeapon is ProjectileWeapon projectileWeapon)
        {
            // When CheckReload reports true the press stays buffered; OnReloadCompleted can then
            // re-arm it.
            if (projectileWeapon.CheckReload())
                return;
        }

        if (!PlayerWeapon.CanAttack)
        {
            return;
        }

        if (!PlayerWeapon.CanAttackButton)
        {
            return;
        }
        
        // Cleared before starting, so the next LateUpdate does not start a second attack from this
        // press.
        _isAttackButtonDownBuffer = false;
        IsAttack = true;
        if (isLocalPlayer)
        {
            TutorialActionTracker.MarkCompleted(TutorialAction.Attack);
        }

        ArcAttack.SetAttackAngle(0);
        
        // The weapon's cooldown and combo count are updated before the animation trigger fires,
        // and the server is told the arc is Attacking.
        PlayerWeapon.ResetCoolTime();
        PlayerWeapon.CalculateAttackCount();
        playerAnimation.ApplyIsOddAttack();
        PlayerWeapon.OnLocalAttackButtonDown();
        playerAnimation.AttackTrigger();
        ArcAttack.CmdSetAttackStatus(AttackStatus.Attacking);
    }

    /// <summary>
    /// 공격버튼이 올라갈때 사용되는 함수
    /// </summary>
    public void OnAttackButtonUp()
    {
        if(!NetworkClient.active) return;
        _isAttackButtonDownBuffer = false;
        if (!IsAttack)
            return;

        IsAttack = false;

        PlayerWeapon?.OnLocalAttackButtonUpEnd();

        ArcAttack.CmdSetAttackStatus(AttackStatus.Idle);
        
        // Releasing while charging ends the charge.
        if (ChargeWeapon != null && ChargeWeapon.IsCharging)
            ChargeWeapon.OnChargeEnd();
    }

    public void OnAttackEnd()
    {
        PlayerWeapon?.OnAttackEnd();
        RemoveAttackCondition();
    }

    /// <summary>
    /// Copies the weapon's angle limits to Watching and here, detaches the shot point onto the
    /// player's Center and clears any leftover Attack state. Example range: weapon AttackRange 2,
    /// PlayerScale 1.5, stat multiplier 1.2 gives 3.6.
    /// </summary>
    public void SetWeapon(NetworkWeapon weapon)
    {
        ArcAttack.SetCenterToShotPos(false);
        _player.Watching.LookShotPos = false;
        shotTransform.SetParent(_player.Center);
        _player.Watching.maxAnimationAngle = weapon.Data.Stat.MaxAnimationAngle;
        _player.Watching.minAnimationAngle = weapon.Data.Stat.MinAnimationAngle;
        maxAnimationAngle = weapon.Data.Stat.MaxAnimationAngle;
        minAnimationAngle = weapon.Data.Stat.MinAnimationAngle;
        attackRange = weapon.Data.Stat.AttackRange * _player.PlayerScaleController.PlayerScale * _player.Stat.AttackRange.Value;
        attackArc = weapon.Data.Stat.AttackArc;
        RemoveAttackCondition();
    }

    /// <summary>
    /// Uses the mean of the absolute x and y scale, so a flipped negative x still gives a positive
    /// range. Example: scale (-1.5, 1.5), weapon range 2, multiplier 1 gives 3.
    /// </summary>
    private void ApplyScale(Vector3 scale)
    {
        if (PlayerWeapon == null)
            return;
        attackRange = PlayerWeapon.Data.Stat.AttackRange * _player.Stat.AttackRange.Value * (Mathf.Abs(scale.x) + Mathf.Abs(scale.y)) / 2;
    }
    
    public void FixShotTransform()
    {
        shotTransform.SetParent(_player.Center);
    }

    public void DoAttack()
    {
        if (PlayerWeapon == null)
            return;
        
        PlayerWeapon.OnAttackStart();
        OnAttack?.Invoke();
    }

    public void DoSmash()
    {
        OnSmashEvent?.Invoke();
        PlayerWeapon?.ResetCoolTime();
    }

    /// <summary>
    /// The stop trigger is sent only while the Attack state is active.
    /// </summary>
    public void StopAttack()
    {
        if (_conditionController.HasState(PlayerState.Attack))
        {
            playerAnimation.StopAttackTrigger();
        }
    }

    /// <summary>
    /// Passes the current combo count to the animator before the weapon reacts.
    /// </summary>
    public void OnAttackAnimationEnd()
    {
        playerAnimation.SetReturnCount(AttackCount);
        PlayerWeapon?.OnAttackAnimationEnd();
    }

    public void RemoveAttackCondition()
    {
        _conditionController.RemoveStateCondition(PlayerState.Attack);
    }

    public void OnAttackAnimationWaitEnd()
    {
        playerAnimation.SetReturnCount(AttackCount);
        PlayerWeapon?.OnAttackAnimationWaitEnd();
    }

    /// <summary>
    /// Adds the Attack state that OnAttackEnd and SetWeapon later remove.
    /// </summary>
    public void OnEnterAttackAnimation()
    {
        PlayerWeapon?.OnEnterAttackAnimation();
        _conditionController.AddStateCondition(PlayerState.Attack);
    }

    /// <summary>
    /// Clears reload and stop-attack triggers, then restores the full combo count.
    /// </summary>
    public void ReturnToIdle()
    {
        playerAnimation.ResetStopReload();
        playerAnimation.ResetReload();
        playerAnimation.ResetStopAttack();
        ResetAttackCount();
    }

    /// <summary>
    /// Does nothing before initialization or without a weapon. The write goes through AttackCount,
    /// so only the owner's animator changes.
    /// </summary>
    public void ResetAttackCount()
    {
        if (_player.IsInitialized && PlayerWeapon != null)
        {
            AttackCount = PlayerWeapon.Data.Stat.ComboCount;
        }
    }

    /// <summary>
    /// Raycasts every UI element under the mouse. It returns true if any hit is tagged Overlay and
    /// false when nothing is hit.
    /// </summary>
    public static bool CheckUIFocus()
    {
        PointerEventData eventData = new PointerEventData(EventSystem.current) { position = Input.mousePosition };
        List<RaycastResult> results = new List<RaycastResult>();
        EventSystem.current.RaycastAll(eventData, results);
        return results.Any(result => result.gameObject.CompareTag("Overlay"));
    }

    public void OnExitAttackAnimation()
    {
        PlayerWeapon?.OnExitAttackAnimation();
    }

    public void OnWeaponTriggerEvent1()
    {
        PlayerWeapon?.OnWeaponTriggerEvent1();
    }

    /// <summary>
    /// Raises the event locally first. A server then broadcasts it directly, while a client sends
    /// it through the Command for the server to broadcast.
    /// </summary>
    public void OnChargeStateChange(bool isCharging)
    {
        OnChargeStateChangeEvent?.Invoke(isCharging);
        _autoAttackTimer = 0f;
        
        if (isServer)
        {
            RpcOnChargeStateChange(isCharging);
        }
        else
        {
            CmdOnChargeStateChange(isCharging);
        }
    }

    /// <summary>
    /// With default Mirror authority, only the owning client can send this.
    /// </summary>
    [Command]
    void CmdOnChargeStateChange(bool obj)
    {
        RpcOnChargeStateChange(obj);
    }

    [ClientRpc]
    void RpcOnChargeStateChange(bool obj)
    {
        // The owner already raised the event in OnChargeStateChange, so it skips the broadcast
        // copy.
        if(isOwned) return;
        OnChargeStateChangeEvent?.Invoke(obj);
    }

    public void OnEatHandActiveChanged(bool active)
    {
        PlayerWeapon?.OnEatHandActiveChanged(active);
    }

}
