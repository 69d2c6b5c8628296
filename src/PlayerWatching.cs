/*
 * Points the player's Center transform at a look point on each late network tick, taking that
 * point from a synchronized mouse-position transform. LateNetworkUpdate skips while a scene loads,
 * while the player is frozen or while the item is held. Otherwise LookDir passes the direction to
 * ApplyLook. ApplyLook turns it into an angle and smooths it by the current WatchingType. It then
 * decides left or right facing, flips the scale controller, and clamps and writes the Center
 * rotation, optionally tilting it toward the shot origin. Lerp time and watching type go to the
 * server through CmdSetLerpTime and come back to every client through RpcSetLerpTime.
 */
using Mirror;
using DG.Tweening;
using UnityEngine;
using _02.Scripts;

public class PlayerWatching : NetworkBehaviour, IWatching
{
    [SerializeField] private NetworkTransformUnreliable mousePosTransform;
    public bool LookShotPos;
    [HideInInspector]
    public Vector2 direction;
    private PlayerConditionController _conditionController;
    /// <summary>
    /// Backing count for LockCounter, whose setter keeps IsLockedDirection true exactly while the
    /// count is above zero.
    /// </summary>
    private int _lockCounter;


    /// <summary>
    /// Any client may call this without authority, and the server rebroadcasts the values to all
    /// clients.
    /// </summary>
    [Command(requiresAuthority = false)]
    void CmdSetLerpTime(float lerpTime, WatchingType watchingType)
    {
        RpcSetLerpTime(lerpTime, watchingType);
    }
    [ClientRpc]
    void RpcSetLerpTime(float lerpTime, WatchingType watchingType)
    {
        CurWatchingType = watchingType;
        _lerpTime = lerpTime;
    }

    private Player _player;
    void Awake()
    {
        _player = GetComponent<Player>();
        _conditionController = GetComponent<PlayerConditionController>();

    }
    void OnEnable()
    {
        CustomGameLoop.OnLateNetworkUpdate += LateNetworkUpdate;
    }
    void OnDisable()
    {
        CustomGameLoop.OnLateNetworkUpdate -= LateNetworkUpdate;
    }
    void LateNetworkUpdate()
    {
        if (SceneLoader.IsLoading) return;
        if (_player.IsFreeze) return;
        if (_player.Item.IsHeld) return;
        if (IgnoreParentMirrorByCenterScale)
        {
            ApplyCenterScaleForFlip();
        }
        LookPos();
    }

    public bool IsWatchingLeft { get; set; }
    public bool IsLockedDirection { get; set; }
    public int LockCounter
    {
        get => _lockCounter;
        set
        {
            _lockCounter = value;
            IsLockedDirection = _lockCounter > 0;
        }
    }
    public void SetLerpTime(float lerpTime, WatchingType watchingType = WatchingType.Nomal)
    {
        // Local values change only when the Rpc arrives, so calls made before the round trip
        // finishes still send commands.
        if (lerpTime == _lerpTime && CurWatchingType == watchingType) return;
        CmdSetLerpTime(lerpTime, watchingType);
    }

    private float _lerpTime = 1;
    public void LookPos()
    {
        LookDir(MousePos);
    }

    public WatchingType CurWatchingType { get; private set; } = WatchingType.Nomal;
    public enum WatchingType
    {
        Nomal,
        Lerp,
        Additive,
    }
    public void LookDir(Vector2 vector2)
    {
        ApplyLook(vector2, forceFlip: false, allowFixedSight: true);
    }
    private void ApplyLook(Vector2 inputDirection, bool forceFlip, bool allowFixedSight)
    {
        direction = inputDirection;

        float angle = GetAngle(Vector3.zero, direction);
        angle = ApplyWatchingType(angle);

        LookAngle = angle;

        float flipAngle = angle;
        // A negatively scaled parent mirrors the world, so the angle is reflected across the
        // vertical. DeltaAngle(30, 180) turns 30° into 150°.
        if (!IgnoreParentMirrorByCenterScale && transform.lossyScale.x < 0f)
        {
            flipAngle = Mathf.DeltaAngle(flipAngle, 180f);
        }
        // For example, 120° or -100° count as watching left, and 45° does not.
        IsWatchingLeft = Mathf.Abs(flipAngle) >= 90f;
        if (forceFlip || !_conditionController.IsLockFlip)
        {
            // IsFlipped is true while facing right.
            _player.ScaleController.IsFlipped = !IsWatchingLeft;
        }
        if (IgnoreParentMirrorByCenterScale)
        {
            ApplyCenterScaleForFlip();
        }
        // Clamps to [-max, -min], so the defaults of -180 and 180 give [-180, 180].
        angle = ConvertToCenterAngle(flipAngle);
        angle = Mathf.Clamp(angle, -maxAnimationAngle, -minAnimationAngle);
        // A Center mirrored by negative x scale needs a half turn so that its rotation points the
        // right way.
        if (IgnoreParentMirrorByCenterScale && _player.ScaleController.IsFlipped)
        {
            angle += 180f;
        }

        // Fixed sight zeroes the rotation, and ForceLookDir bypasses it by passing false.
        bool applyFixedSight = allowFixedSight && _conditionController.IsFixedSight;
        if (applyFixedSight)
        {
            angle = 0;
        }

        _player.Center.localRotation = Quaternion.Euler(0f, 0f, angle);
        if (LookShotPos && !applyFixedSight)
        {
            // Multiplies the world rotation, so the shot tilt is added after the local angle.
            _player.Center.rotation *= CalculateShotPos();
        }
    }
    [SerializeField] private Transform playerTransform;
    public Transform PlayerTransform => playerTransform;
    private bool _ignoreParentMirrorByCenterScale;

    public bool IgnoreParentMirrorByCenterScale
    {
        get => _ignoreParentMirrorByCenterScale;
        set
        {
            // Resets scale on every toggle, which clears any mirroring left from the previous
            // mode.
            if (_ignoreParentMirrorByCenterScale == value) return;
            _ignoreParentMirrorByCenterScale = value;
            if (_player != null)
            {
                _player.Center.localScale = Vector3.one;
            }
        }
    }

    private void ApplyCenterScaleForFlip()
    {
        if (_player == null || _player.Center == null) return;
        Vector3 scale = _player.Center.localScale;
        float absX = Mathf.Abs(scale.x);
        // Only the sign of x follows IsFlipped, and its magnitude is kept.
        scale.x = _player.ScaleController.IsFlipped ? -absX : absX;
        _player.Center.localScale = scale;
    }

    private float _lerpAngle; 
    public float LookAngle { get; private set; }
    public Vector2 LookDirection => direction;
    public Quaternion LookRotation => Quaternion.Euler(0, 0, LookAngle);
    private float ApplyWatchingType(float targetAngle)
    {
        if (CurWatchingType == WatchingType.Additive)
        {
            // Additive turns at a bounded rate. With _lerpTime 1 and fixedDeltaTime 0.02, each
            // call moves at most 1 × 0.02 × 360 = 7.2°.
            _lerpAngle += Mathf.Clamp(Mathf.DeltaAngle(_lerpAngle, targetAngle), -_lerpTime, _lerpTime) * Time.fixedDeltaTime * 360f;
        }
        else if (CurWatchingType == WatchingType.Lerp)
        {
            // Lerp closes a fraction of the shortest-way gap. With _lerpTime 10 and fixedDeltaTime
            // 0.02, each call covers 20% of the remaining difference.
            _lerpAngle = Mathf.Lerp(_lerpAngle, _lerpAngle + Mathf.DeltaAngle(_lerpAngle, targetAngle), _lerpTime * Time.fixedDeltaTime);
        }
        
        if (CurWatchingType == WatchingType.Nomal)
        {
            _lerpAngle = targetAngle;
            return targetAngle;
        }
        
        // Wraps the stored angle back into [-180, 180] so it cannot drift.
        if (_lerpAngle > 180) _lerpAngle -= 360f;
        if (_lerpAngle < -180) _lerpAngle += 360f;
        var angle = _lerpAngle;
        // Rebuilds direction from the smoothed angle at the original length, so LookDirection and
        // CalculateShotPos see the smoothed aim.
        direction = new Vector2(Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) * direction.magnitude;
        return angle;
    }

    private float ConvertToCenterAngle(float angle)
    {
        // Both facings end up in one frame: left 150° becomes 330° and then -30°, and right 30°
        // becomes -30°.
        if (IsWatchingLeft)
            angle += 180;
        else
            angle *= -1;
        if (angle >= 270) angle -= 360;
        return angle;
    }
    [ClientRpc]
    public void RpcForceLookDir(Vector2 vector2)
    {
        ForceLookDir(vector2);
    }
    public void ForceLookDir(Vector2 vector2)
    {
        ApplyLook(vector2, forceFlip: true, allowFixedSight: false);
    }
    public float minAnimationAngle = -180;
    public float maxAnimationAngle = 180;

    public void SetCenterRotate()
    {
        _player.Center.localRotation = Quaternion.identity;
    }

    public void UpdateFlipOnce()
    {
        _player.ScaleController.IsFlipped = !IsWatchingLeft;
        if (IgnoreParentMirrorByCenterScale)
        {
            ApplyCenterScaleForFlip();
        }
    }

    public Quaternion CalculateShotPos()
    {
        Vector3 shotPos = _player.Attack.shotTransform.position;
        // This is the offset of the shot point from the player's center, measured along the shot
        // transform's local y axis.
        float localY = (Quaternion.Inverse(_player.Attack.shotTransform.rotation) * (Vector3)((Vector2)shotPos - _player.CenterPos)).y;

        float length = this.direction.magnitude;

        if (length == 0) return Quaternion.identity;

        // Takes the angle whose sine is offset over aim length. The clamp keeps Asin from
        // returning NaN when the offset exceeds the length.
        float yRot = Mathf.Asin(Mathf.Clamp(localY / length, -1f, 1f)) * Mathf.Rad2Deg;

        return Quaternion.Euler(0f, 0f, yRot * (IsWatchingLeft ? 1 : -1));
    }



    private static float GetAngle(Vector3 vStart, Vector3 vEnd)
    {
        Vector3 v = vEnd - vStart;

        return Mathf.Atan2(
            v.y,
            v.x
            ) * Mathf.Rad2Deg;
    }

    public Vector2 MousePos => mousePosTransform.transform.position;
    
    public void SetLookPos(Vector2 lookPos)
    {
        // Enforces a minimum length of 0.2; a zero vector has a zero normalized value and stays
        // zero.
        lookPos = lookPos.normalized * Mathf.Max(lookPos.magnitude, .2f);
        mousePosTransform.transform.position = lookPos;
    }
    [Command]
    public void CmdSetLookPoint(Vector2 vector2)
    {
        RpcSetLookPoint(vector2);
    }
    [ClientRpc]
    public void RpcSetLookPoint(Vector2 vector2)
    { 
        // Converts the world point into a direction relative to playerTransform.
        vector2 -= (Vector2)playerTransform.position;
        LookDir(vector2);
    }
}
