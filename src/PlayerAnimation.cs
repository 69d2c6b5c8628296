/*
 * Drives a player's body and hand animators. Most writes go through CustomNetworkAnimator wrappers
 * so they are networked, and the Client-prefixed methods and a few resets write to the Animator
 * directly on the local instance only. The attack speed value multiplies four things: the length
 * of the weapon's first attack clip, a per-attack-count multiplier table, the attack-speed stat
 * and the time manager's inverse time scale. It is recomputed when the weapon controller, the clip
 * length or the stat changes. Movement direction and speed travel as SyncVars. Pooling and
 * enabling or disabling the object all snap both animators back to the recorded body idle state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using KBPublicPortal.AnimationContainer;
using KBPublicPortal.Util;
using Mirror;
using UnityEngine;
using ZLinq;

public class PlayerAnimation : NetworkBehaviour, ILivingEntityAnimation, IAnimation, IAttackAnimation, IPoolable, IPoolSpawn, IPoolDespawn
{
    // Hash values for animator parameters and clip names
    private static readonly int ReturnToIdleHash = Animator.StringToHash("ReturnToIdle");
    private static readonly int ReturnCountHash = Animator.StringToHash("ReturnCount");
    private static readonly int AttackAnimationSpeedHash = Animator.StringToHash("AttackAnimationSpeed");
    private static readonly int WriggleHash = Animator.StringToHash("Wriggle");
    private static readonly int IsWriggleHash = Animator.StringToHash("IsWriggle");
    private static readonly int AttackHash = Animator.StringToHash("Attack");
    private static readonly int AttackCountHash = Animator.StringToHash("AttackCount");
    private static readonly int AttackCount2Hash = Animator.StringToHash("AttackCount2");
    private static readonly int StopAttackHash = Animator.StringToHash("StopAttack");
    private static readonly int MoveAnimationSpeedHash = Animator.StringToHash("MoveAnimationSpeed");
    private static readonly int MoveHash = Animator.StringToHash("Move");
    private static readonly int EatAnimationSpeed = Animator.StringToHash("EatAnimationSpeed");
    private static readonly int Eat = Animator.StringToHash("Eat");
    private static readonly int EatTrigger = Animator.StringToHash("EatTrigger");
    private static readonly int KickDistanceHash = Animator.StringToHash("KickDistance");
    private static readonly int KickHash = Animator.StringToHash("Kick");
    private static readonly int ChargeSpeed = Animator.StringToHash("ChargeSpeed");
    private static readonly int Charging = Animator.StringToHash("Charging");
    private static readonly int IsHoldingHash = Animator.StringToHash("IsHolding");
    private static readonly int HoldHash = Animator.StringToHash("Hold");
    private static readonly int IsOddAttackHash = Animator.StringToHash("IsOddAttack");

    // Roll
    private static readonly int RollSpeedHash = Animator.StringToHash("RollSpeed");
    private static readonly int RollDirHash = Animator.StringToHash("RollDir");
    private static readonly int RollHash = Animator.StringToHash("Roll");
    private static readonly int CancelRollHash = Animator.StringToHash("CancelRoll");

    // Reload
    private static readonly int StopReloadHash = Animator.StringToHash("StopReload");
    private static readonly int ReloadHash = Animator.StringToHash("Reload");
    private static readonly int DanceIndexHash = Animator.StringToHash("DanceIndex");
    private static readonly int DanceHash = Animator.StringToHash("Dance");
    private static readonly int SmashHash = Animator.StringToHash("Smash");

    // Throw
    private static readonly int Throw = Animator.StringToHash("Throw");
    private static readonly int IsFastEatHash = Animator.StringToHash("IsFastEat");

    /// <summary>
    /// Holds the length in seconds of the reference attack clip, set by SetAnimationMultiplier; it
    /// stays 1 until a weapon controller is applied, and it is a factor of the attack speed.
    /// </summary>
    private float _animationMultiplier = 1f;
    /// <summary>
    /// Index into the hand controller's animationClips of the clip that overrides "Attack 1"; it
    /// stays -1 if no match is found.
    /// </summary>
    private int _attackAnimationIndex = -1;
    public Animator playerAnimator;
    public Animator handAnimator;
    private static readonly int EatCountHash = Animator.StringToHash("EatCount");
    private static readonly int IsHacktopascalKickHash = Animator.StringToHash("IsHacktopascalKick");
    private static readonly int FallHash = Animator.StringToHash("Fall");


    /// <summary>
    /// Speed multipliers keyed by integer attack count; a count with no entry counts as 1 in
    /// GetClipAttackMultiplier.
    /// </summary>
    private Dictionary<int, float> _attackSpeeds = new Dictionary<int, float>();
    private CustomNetworkAnimator _playerNetworkAnimator;
    private CustomNetworkAnimator _handNetworkAnimator;

    public float AnimationLength => _animationMultiplier;
    /// <summary>
    /// Backed by the hand animator's IsOddAttack bool. The setter does nothing while
    /// PlayerManager.Local is null; otherwise it writes through the network wrapper.
    /// </summary>
    public bool IsOddAttack
    {
        get => _handNetworkAnimator.GetBool(IsOddAttackHash);
        set
        {
            if (PlayerManager.Local == null) return;
            _handNetworkAnimator.SetBool(IsOddAttackHash, value);
        }
    }

    [SerializeField] private ParticleSystem dustEffect;

    [SerializeField] private Transform playerTransform;

    /// <summary>
    /// Has no hook; UpdateAnimation copies it into the body animator's Move parameter every frame
    /// on each instance.
    /// </summary>
    [SyncVar] private float _moveDir;
    /// <summary>
    /// The hook applies the synced ratio to the animator and the dust emission on instances that
    /// receive the update.
    /// </summary>
    [SyncVar(hook = nameof(SetAnimatorMoveSpeed))]
    private float _moveSpeed;

    /// <summary>
    /// The last computed attack animation speed; GetCurAttackAniDuration divides by it.
    /// </summary>
    [SyncVar] private float _atkSpeed;
    /// <summary>
    /// Every object in this list is switched off each time a weapon animation controller is
    /// applied.
    /// </summary>
    [SerializeField] private List<GameObject> _gameObjectsToDeactive = new List<GameObject>();

    private Player _player;
    private PlayerAttack _playerAttack;
    public bool isWillBeOddAttack;
    /// <summary>
    /// Last seen enabled state of the weapon sprite renderer, so the weapon is notified only when
    /// that state changes.
    /// </summary>
    private bool _weaponSpriteIsRendering = false;
    /// <summary>
    /// Owns the running throw-charge loop; a new start cancels the previous source, and
    /// ClientThrowChargeStop cancels it.
    /// </summary>
    private CancellationTokenSource _throwCancelTokenSource;
    /// <summary>
    /// Reused buffer that GetOverrides fills with (base clip, override clip) pairs.
    /// </summary>
    private List<KeyValuePair<AnimationClip, AnimationClip>> _overrideClips = new();
    
    public int EatBiteCount;
    /// <summary>
    /// Move-speed stat base value, captured when stats initialise and used as the divisor in
    /// ApplyMoveSpeed.
    /// </summary>
    private float _baseMoveSpeed = 1f;

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (!isOwned) return;
        // Assigning the current value to itself sends it back through the setter, which writes it
        // via the network wrapper.
        IsOddAttack = IsOddAttack;
    }

    /// <summary>
    /// Divides the reference clip length by the current speed; for example, a 0.5 s clip at speed
    /// 1.25 gives 0.4 s.
    /// </summary>
    public float GetCurAttackAniDuration()
    {
        return AnimationLength / _atkSpeed;
    }

    /// <summary>
    /// The order here matters: the animator wrappers must be cached before anything uses them, and
    /// the first attack clip index is read from whatever hand controller is assigned at this point.
    /// The cast in GetFirstAttackAnimationIndex assumes an AnimatorOverrideController and throws if
    /// the controller is a plain one.
    /// </summary>
    private void Awake()
    {
        _player = GetComponent<Player>();
        _playerAttack = GetComponent<PlayerAttack>();
        _playerNetworkAnimator = playerAnimator.GetComponent<CustomNetworkAnimator>();
        _handNetworkAnimator = handAnimator.GetComponent<CustomNetworkAnimator>();
        _player.OnInitStatEvent += OnInitializeStat;
        GetFirstAttackAnimationIndex();
    }

    public void Fall(bool isFall)
    {
        _playerNetworkAnimator.SetLayerWeight(1, isFall ? 1 : 0);
        _playerNetworkAnimator.SetTrigger(FallHash);
    }

    /// <summary>
    /// Finds the override clip assigned to the base slot "Attack 1"; if that slot has no override,
    /// the method returns and leaves the index untouched. It then scans the controller's clips for
    /// a clip with the same name, and the last match wins.
    /// </summary>
    private void GetFirstAttackAnimationIndex()
    {
        var controller = handAnimator.runtimeAnimatorController as AnimatorOverrideController;
        controller!.GetOverrides(_overrideClips);
        var firstAttackClipName = string.Empty;
        foreach (var (clip, overrideClip) in _overrideClips)
        {
            if(clip.name != "Attack 1") continue;
            if(overrideClip == null) return;
            firstAttackClipName = overrideClip.name;
        }
        
        for (int i = 0; i < handAnimator.runtimeAnimatorController.animationClips.Length; i++)
        {
            if(handAnimator.runtimeAnimatorController.animationClips[i].name != firstAttackClipName) continue;
            _attackAnimationIndex = i;
        }
    }

    private void OnInitializeStat()
    {
        InitializeStatAsync().Forget();
    }

    /// <summary>
    /// Waits until PlayerAttack has a weapon, because attack speed depends on weapon data. It then
    /// subscribes to both stats and applies the move speed once. Attack speed is pushed once
    /// through OnAttackSpeedChanged, with 0 as the old value, and that handler acts only on the
    /// server.
    /// </summary>
    private async UniTask InitializeStatAsync()
    {
        await UniTask.WaitUntil(() => _playerAttack.PlayerWeapon != null);
        _player.Stat.AttackSpeed.OnValueChanged += OnAttackSpeedChanged;
        _player.Stat.MoveSpeed.OnValueChanged += (_, _) => ApplyMoveSpeed();
        _baseMoveSpeed = _player.Stat.MoveSpeed.BaseValue;
        ApplyMoveSpeed();
        OnAttackSpeedChanged(0, _player.Stat.AttackSpeed.Value);
    }

    private void Update()
    {
        UpdateAnimation();
        CheckWeaponSpriteIsRendering();
    }

    /// <summary>
    /// Polled every frame and forwards only transitions, so the current weapon, if any, hears each
    /// on/off change once.
    /// </summary>
    private void CheckWeaponSpriteIsRendering()
    {
        bool isRendering = _player.WeaponHandler.WeaponSpriteRenderer.enabled;
        if (_weaponSpriteIsRendering == isRendering) return;
        _weaponSpriteIsRendering = isRendering;
        _player.WeaponHandler.CurrentWeapon?.OnWeaponSpriteRenderingOrNot(_weaponSpriteIsRendering);
    }

    /// <summary>
    /// Acts only while a server is active and clears hand-side state through the network wrapper.
    /// </summary>
    public void Reset()
    {
        if (!NetworkServer.active) return;
        _handNetworkAnimator.SetBool(Charging, false);
        _handNetworkAnimator.ResetTrigger(RollHash);
        _handNetworkAnimator.ResetTrigger(KickHash);
    }

    /// <summary>
    /// Recorded through SetBodyIdleStateInfo; until it is set, LocalReset plays the default
    /// struct's path hash.
    /// </summary>
    private AnimatorStateInfo _bodyIdleStateInfo;

    /// <summary>
    /// Returns early unless the body animator exists and is active, since Play and Update need an
    /// active animator. Parameters are cleared on the raw Animators, so nothing is sent over the
    /// network. Update(0) applies the idle state in the same frame instead of on the next animator
    /// tick.
    /// </summary>
    public void LocalReset()
    {
        if (!_playerNetworkAnimator) return;
        if (!_playerNetworkAnimator.Animator) return;
        if (!_playerNetworkAnimator.Animator.isActiveAndEnabled) return;
        _playerNetworkAnimator.Animator.SetBool(IsHoldingHash, false);
        _handNetworkAnimator.Animator.SetBool(IsHoldingHash, false);
        _handNetworkAnimator.Animator.SetBool(Charging, false);
        _playerNetworkAnimator.Animator.ResetTrigger(RollHash);
        _playerNetworkAnimator.Animator.ResetTrigger(KickHash);

        _player.PlayerController.PlayerEat.ResetEatHandStateBehaviors();
        _playerNetworkAnimator.Animator.Play(_bodyIdleStateInfo.fullPathHash);
        if(_playerNetworkAnimator.Animator.isActiveAndEnabled)
            _playerNetworkAnimator.Animator.Update(0);
        if(_handNetworkAnimator.Animator.isActiveAndEnabled)
            _handNetworkAnimator.Animator.Update(0);
    }

    /// <summary>
    /// Writes straight to the local hand Animator without the network wrapper.
    /// </summary>
    public void SetAttackSpeed(float speed)
    {
        handAnimator.SetFloat(AttackAnimationSpeedHash, speed);
    }

    public void OnHit()
    {
    }

    public void OnAttack()
    {
    }

    public void OnAttackReady()
    {
    }

    public void OnDead(AttackEvent attackEvent)
    {
        _player.Dead(attackEvent);
    }

    /// <summary>
    /// Only the server recomputes, and the result is stored in the _atkSpeed SyncVar.
    /// </summary>
    private void OnAttackSpeedChanged(float oldValue, float newValue)
    {
        // Server
        if (isServer)
        {
            ApplyAttackSpeed();
        }
    }

    /// <summary>
    /// The controller must be swapped before ResetMultiplier, because that call reads the clip
    /// length from the new controller at the index found in Awake. Stale attack, stop and reload
    /// triggers are cleared so they cannot fire in the new controller. The owner then reapplies
    /// speed and starts from attack count 1. The return-to-idle trigger is skipped while the player
    /// is eating so the eat animation is not interrupted.
    /// </summary>
    public void ApplyWeaponAnimation(RuntimeAnimatorController runtimeAnimatorController)
    {
        _handNetworkAnimator.ChangeAnimatorController(runtimeAnimatorController);
        ResetMultiplier();
        _handNetworkAnimator.ResetTrigger(AttackHash);
        _handNetworkAnimator.ResetTrigger(StopAttackHash);
        _handNetworkAnimator.ResetTrigger(ReloadHash);
        if (isOwned)
        {
            ApplyAttackSpeed();
            SetAttackCount(1);
            ReturnToIdle();
        }

        if(!_player.IsEating && !_player.State.HasState(PlayerState.Eat)) 
        {
            _handNetworkAnimator.Animator.SetTrigger(ReturnToIdleHash);
        }
        ForceDeactive();
    }

    public void ForceDeactive()
    {
        _gameObjectsToDeactive.ForEach(gameObject => gameObject.SetActive(false));
    }

    /// <summary>
    /// For example, a reference clip of 0.8 s sets the multiplier to 0.8 and immediately recomputes
    /// the attack speed.
    /// </summary>
    public void ResetMultiplier()
    {
        // attackAnimationIndex 첫번째 애니메이션을 기준
        var animClip = handAnimator.runtimeAnimatorController.animationClips[_attackAnimationIndex];
        SetAnimationMultiplier(animClip.length);
    }

    /// <summary>
    /// Shakes only for the owning player who is not AI, with a fixed 0.3 s duration and only if a
    /// ShakeCamera instance exists.
    /// </summary>
    public void CameraShake(float power = 2f)
    {
        if (!isOwned || _player.IsAI) return;
        if (ShakeCamera.IsExist)
        {
            ShakeCamera.Instance.GoShake(power, 0.3f);
        }
    }

    private void ReturnToIdle()
    {
    }

    [ClientRpc]
    private void RpcReturnToIdle()
    {
        // A host is skipped because the server side already sets this trigger in
        // ApplyWeaponAnimation.
        if (NetworkServer.active) return;
        if (!_player.IsEating && !_player.State.HasState(PlayerState.Eat))
        {
            _handNetworkAnimator.Animator.SetTrigger(ReturnToIdleHash);
        }
    }

    #region Eat

    public event Action<bool> OnEatEvent; 
    public event Action OnEatEventOnce;
    public event Action OnEatEndEventOnce;

    /// <summary>
    /// Sends the count to both animators and keeps a copy in EatBiteCount.
    /// </summary>
    public void SetBiteCount(int count)
    {
        _playerNetworkAnimator.SetInteger(EatCountHash, count);
        _handNetworkAnimator.SetInteger(EatCountHash, count);
        EatBiteCount = count;
    }

    #endregion

    /// <summary>
    /// If no TimeManager exists, _atkSpeed keeps its previous value but is still pushed to the
    /// animator. Example: a 0.5 s clip, a count multiplier of 2, a stat of 1.5 and an inverse time
    /// scale of 1 give 1.5.
    /// </summary>
    private void ApplyAttackSpeed()
    {
        if (TimeManager.IsExist)
            _atkSpeed =
                _animationMultiplier * GetClipAttackMultiplier() *
                _player.Stat.AttackSpeed.Value * TimeManager.Instance.InverseTimeScale;
        SetAttackSpeed(_atkSpeed);
    }

    private void ApplyMoveSpeed()
    {
        // The ratio of the current stat to its base: a stat of 6 with a base of 4 gives 1.5, and
        // the dust rate becomes 7.5 per second. NaN, as from 0/0, is replaced with 0.
        _moveSpeed = _player.Stat.MoveSpeed.Value / _baseMoveSpeed;
        if (float.IsNaN(_moveSpeed))
        {
            _moveSpeed = 0;
        }
        playerAnimator.SetFloat(MoveAnimationSpeedHash, _moveSpeed);
        var emission = dustEffect.emission;
        emission.rateOverTime = 5 * _moveSpeed;
    }
    
    private void SetAnimatorMoveSpeed(float _, float newValue)
    {
        playerAnimator.SetFloat(MoveAnimationSpeedHash, newValue);
        var emission = dustEffect.emission;
        emission.rateOverTime = 5 * newValue;
    }

    public void SetAnimationMultiplier(float stateInfoLength)
    {
        _animationMultiplier = stateInfoLength;
        ApplyAttackSpeed();
    }

    public void ResetAttackTrigger()
    {
        _handNetworkAnimator.ResetTrigger(AttackHash);
    }

    public void ResetStopReload()
    {
        _handNetworkAnimator.ResetTrigger(StopReloadHash);
    }

    public void ReloadTrigger()
    {
        _handNetworkAnimator.SetTrigger(ReloadHash);
    }

    /// <summary>
    /// Copies the pending parity flag into the networked bool; AttackTrigger does this first so the
    /// animator sees the parity before the trigger fires.
    /// </summary>
    public void ApplyIsOddAttack()
    {
        IsOddAttack = isWillBeOddAttack;
    }

    public void AttackTrigger()
    {
        ApplyIsOddAttack();
        _handNetworkAnimator.SetTrigger(AttackHash);
    }

    /// <summary>
    /// Resets on the raw Animator, so the change stays local, unlike the wrapper-based
    /// ResetStopReload above.
    /// </summary>
    public void ResetStopAttack()
    {
        _handNetworkAnimator.Animator.ResetTrigger(StopAttackHash);
    }

    public void ResetReload()
    {
        _handNetworkAnimator.Animator.ResetTrigger(ReloadHash);
    }

    public void StopAttackTrigger()
    {
        _handNetworkAnimator.SetTrigger(StopAttackHash);
    }

    public void StopReloadTrigger()
    {
        _handNetworkAnimator.SetTrigger(StopReloadHash);
    }

    public void KickTrigger()
    {
        _playerNetworkAnimator.SetTrigger(KickHash);
    }

    private void UpdateAnimation()
    {
        if (playerTransform == null) return;
        playerAnimator.SetFloat(MoveHash, _moveDir);
    }

    private float _lastDirSent;

    /// <summary>
    /// Stores the direction locally. On the server, or before the client is ready, nothing is sent.
    /// Otherwise the client sends only when the change reaches 1/sendRate; at a send rate of 30, a
    /// change of 0.02 is dropped and 0.05 is sent.
    /// </summary>
    public void SetDir(float dir)
    {
        _moveDir = dir;
        if (isServer || !NetworkClient.ready) return;
        if (Mathf.Abs(_moveDir - _lastDirSent) < 1f / NetworkManager.singleton.sendRate) return;
        _lastDirSent = _moveDir;
        CmdSetDir(_moveDir);
    }

    /// <summary>
    /// Runs SetDir on the server, which assigns the SyncVar and stops at the isServer check, so the
    /// call cannot echo back.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdSetDir(float dir)
    {
        SetDir(dir);
    }


    /// <summary>
    /// Sets the parameters through the wrappers, then advances both animators by one frame so the
    /// holding pose shows at once.
    /// </summary>
    public void HoldAnimation(bool isHold)
    {
        _handNetworkAnimator.SetBool(IsHoldingHash, isHold);
        _playerNetworkAnimator.SetBool(IsHoldingHash, isHold);

        _handNetworkAnimator.Animator.Update(Time.deltaTime);
        _playerNetworkAnimator.Animator.Update(Time.deltaTime);
    }

    public void HoldTrigger()
    {
        _handNetworkAnimator.SetTrigger(HoldHash);
        _handNetworkAnimator.Animator.Update(Time.deltaTime);
    }

    /// <summary>
    /// Same as HoldAnimation but on the raw Animators, for a local-only change.
    /// </summary>
    public void ClientHoldAnimation(bool isHold)
    {
        _handNetworkAnimator.Animator.SetBool(IsHoldingHash, isHold);
        _playerNetworkAnimator.Animator.SetBool(IsHoldingHash, isHold);

        _handNetworkAnimator.Animator.Update(Time.deltaTime);
        _playerNetworkAnimator.Animator.Update(Time.deltaTime);
    }

    public void ClientHoldTrigger()
    {
        _handNetworkAnimator.Animator.SetTrigger(HoldHash);
        _handNetworkAnimator.Animator.Update(Time.deltaTime);
    }

    public void SetKickDistance(float distance)
    {
        _playerNetworkAnimator.SetFloat(KickDistanceHash, distance);
    }

    /// <summary>
    /// Clears any pending throw and the charging flag, then puts the holding pose back locally.
    /// </summary>
    public void CancelThrow()
    {
        _handNetworkAnimator.ResetTrigger(Throw);
        _handNetworkAnimator.SetBool(Charging, false);

        ClientHoldAnimation(true);
    }   

    [Server]
    public void ServerThrowChargeStop()
    {
        _handNetworkAnimator.SetBool(Charging, false);
    }

    [Server]
    public void ServerSetThrowChargeSpeed()
    {
        // Charging is true only while the item holder has a computed item.
        _handNetworkAnimator.SetBool(Charging, _player.ItemHolder.ComputedItem != null);
    }

    /// <summary>
    /// The new source is linked to destroyCancellationToken, so the loop also ends when the object
    /// is destroyed. Each frame the length of MousePos is clamped to the range and normalised: with
    /// a range of 10, 4 gives 0.4 and 15 gives 1.
    /// </summary>
    private async UniTask ThrowChargeSpeed(float maxThrowRange)
    {
        _throwCancelTokenSource?.Cancel();
        _throwCancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        while (_throwCancelTokenSource != null && !_throwCancelTokenSource.IsCancellationRequested)
        {
            Vector2 mousePos = _player.Watching.MousePos;
            float length = Mathf.Min(maxThrowRange, mousePos.magnitude) / maxThrowRange;
            _handNetworkAnimator.SetFloat(ChargeSpeed, length);

            if (_throwCancelTokenSource == null) break;
            await UniTask.Yield(_throwCancelTokenSource.Token);
        }
    }

    public void ClientSetThrowChargeSpeed()
    {
        // Does nothing without a held item. Otherwise it sets charging on the local Animator and
        // starts the loop, which sends ChargeSpeed through the wrapper.
        if (_player.ItemHolder.ComputedItem == null) return;
        float throwRange = _player.PlayerThrow.GetThrowRange();
        handAnimator.SetBool(Charging, true);
        ThrowChargeSpeed(throwRange).Forget();
    }

    public void ClientThrowChargeStop()
    {
        _throwCancelTokenSource?.Cancel();
        handAnimator.SetBool(Charging, false);
    }


    public void OnThrow()
    {
        _handNetworkAnimator.SetTrigger(Throw);
    }

    public void ClientOnThrow()
    {
        _handNetworkAnimator.Animator.SetTrigger(Throw);
    }

    public void RpcSmash()
    {
        _handNetworkAnimator.SetTrigger(SmashHash);
    }

    /// <summary>
    /// Raises OnEatEvent with true, then fires the eat trigger and sets the eat bool on both
    /// animators.
    /// </summary>
    public void OnEat()
    {
        OnEatEvent?.Invoke(true);
        _playerNetworkAnimator.SetTrigger(EatTrigger);
        _handNetworkAnimator.SetTrigger(EatTrigger);
        _playerNetworkAnimator.SetBool(Eat, true);
        _handNetworkAnimator.SetBool(Eat, true);
    }

    /// <summary>
    /// The event is raised on every instance, but only the server clears the eat bools and restores
    /// normal eat speed.
    /// </summary>
    public void OnEatEndAnimTrigger() // Only server 
    {
        OnEatEvent?.Invoke(false);
        if(!NetworkServer.active)
            return;
        _playerNetworkAnimator.SetBool(Eat, false);
        _handNetworkAnimator.SetBool(Eat, false);
        SetEatSpeed(1f);
    }

    /// <summary>
    /// Unlike OnEatEndAnimTrigger, this clears the eat state with no server check.
    /// </summary>
    public void OnCancelEat()
    {
        OnEatEvent?.Invoke(false);
        _playerNetworkAnimator.SetBool(Eat, false);
        _handNetworkAnimator.SetBool(Eat, false);
        SetEatSpeed(1f);
    }

    /// <summary>
    /// One-shot: the subscribers are dropped after the call, so each handler registered beforehand
    /// runs once.
    /// </summary>
    public void OnEatEndEvent()
    {
        OnEatEndEventOnce?.Invoke();
        OnEatEndEventOnce = null;
    }
    
    public void OnEatAnim()
    {
        OnEatEventOnce?.Invoke();
        OnEatEventOnce = null;
    }

    public void DanceTrigger()
    {
        _playerNetworkAnimator.SetTrigger(DanceHash);
    }

    public void GoDance(int danceIndex)
    {
        _playerNetworkAnimator.SetFloat(DanceIndexHash, danceIndex);
    }

    public void Roll()
    {
        _playerNetworkAnimator.SetTrigger(RollHash);
    }

    public void CancelRoll()
    {
        _playerNetworkAnimator.SetTrigger(CancelRollHash);
    }

    public void ResetStopRollTrigger()
    {
        _playerNetworkAnimator.ResetTrigger(CancelRollHash);
    }

    /// <summary>
    /// A zero duration is ignored. Otherwise the speed is the reciprocal, so a 0.5 s roll gives a
    /// speed of 2.
    /// </summary>
    public void SetRollSpeed(float rollDuration)
    {
        if (rollDuration == 0) return;
        float speed = 1 / rollDuration;
        _playerNetworkAnimator.SetFloat(RollSpeedHash, speed);
    }

    /// <summary>
    /// A nonzero xDir is negated when the sprite is flipped, so 1 becomes -1. With xDir 0, the
    /// result is -1 when flipped and watching right or unflipped and watching left, and 1
    /// otherwise.
    /// </summary>
    public void SetRollDir(float xDir)
    {
        if (playerTransform == null) return;
        if (xDir != 0)
        {
            _playerNetworkAnimator.SetFloat(RollDirHash, xDir * (_player.ScaleController.IsFlipped ? -1 : 1));
            return;
        }

        _playerNetworkAnimator.SetFloat(RollDirHash,
            (_player.ScaleController.IsFlipped == !_player.Watching.IsWatchingLeft) ? -1 : 1);
    }

    public void SetEatSpeed(float eatSpeed)
    {
        _playerNetworkAnimator.SetFloat(EatAnimationSpeed, eatSpeed);
        _handNetworkAnimator.SetFloat(EatAnimationSpeed, eatSpeed);
    }

    public void SetFastEat(bool isFastEat)
    {
        _playerNetworkAnimator.SetBool(IsFastEatHash, isFastEat);
        _handNetworkAnimator.SetBool(IsFastEatHash, isFastEat);
    }

    /// <summary>
    /// Writes to AttackCount when the next attack is odd and to AttackCount2 otherwise;
    /// GetAttackCount reads back according to the applied IsOddAttack instead.
    /// </summary>
    public void SetAttackCount(float attackCount)
    {
        if (isWillBeOddAttack)
            _handNetworkAnimator.SetFloat(AttackCountHash, attackCount);
        else
            _handNetworkAnimator.SetFloat(AttackCount2Hash, attackCount);
    }

    public void SetReturnCount(float attackCount)
    {
        _handNetworkAnimator.SetFloat(ReturnCountHash, attackCount);
    }

    public void SetAttackValue(float value)
    {
    }

    public event Action OnWriggleEvent;

    #region IPoolable

    /// <summary>
    /// Pool spawn and despawn and Unity enable and disable all run the same local reset.
    /// </summary>
    public void OnSpawned() => LocalReset();
    public void OnDespawned() => LocalReset();
    public void OnEnable() => LocalReset();
    public void OnDisable() => LocalReset();

    #endregion

    #region Attack Speed

    public float GetClipAttackMultiplier()
    {
        // The attack count is truncated to an int key: 2.0 looks up entry 2, and a missing entry
        // gives 1.
        int index = (int)_playerAttack.AttackCount;
        if (!_attackSpeeds.ContainsKey(index)) return 1;
        return _attackSpeeds[index];
    }

    public void SetClipAttackMultiplier(int count, float speed)
    {
        // Overwrites any existing entry for that count.
        _attackSpeeds[count] = speed;
    }

    /// <summary>
    /// Attack counts of the clips that weapons tune by name: a charge weapon's charging swing runs
    /// at count 1 and its charged blow at count 2 (ChargeWeapon).
    /// </summary>
    public static class AttackType
    {
        public const int GiantHammerCharge = 1;
        public const int GiantHammer = 2;
    }

    public void ResetClipAttackMultiplier()
    {
        _attackSpeeds.Clear();
    }

    #endregion

    public float GetAttackCount()
    {
        if (IsOddAttack)
        {
            return _handNetworkAnimator.GetFloat(AttackCountHash);
        }

        return _handNetworkAnimator.GetFloat(AttackCount2Hash);
    }

    public void OnWeaponTriggerEvent1()
    {
        _playerAttack.OnWeaponTriggerEvent1();
    }

    public void SetDragonKick(bool isDragonKick)
    {
        _playerNetworkAnimator.SetBool(IsHacktopascalKickHash, isDragonKick);
    }

    public void SetDefaultAttackMultiplier()
    {
        // Only the owner sets the parameter to 1; _atkSpeed is left unchanged.
        if (isOwned)
        {
            _handNetworkAnimator.SetFloat(AttackAnimationSpeedHash, 1f);
        }
    }

    public void Wriggle()
    {
        _playerNetworkAnimator.SetTrigger(WriggleHash);
    }

    public void OnWriggle()
    {
        OnWriggleEvent?.Invoke();
    }

    public CustomNetworkAnimator GetNetworkAnimator()
    {
        return _playerNetworkAnimator;
    }

    public void SetBodyIdleStateInfo(AnimatorStateInfo stateInfo)
    {
        _bodyIdleStateInfo = stateInfo;
    }

    public void SetIsWriggle(bool value)
    {
        _playerNetworkAnimator.SetBool(IsWriggleHash, value);
    }

    /// <summary>
    /// Only stored and exposed here; nothing in this class reads it.
    /// </summary>
    private float _eatProgress;
    public float EatProgress => _eatProgress;

    public void SetEatProgress(float eatProgress)
    {
        _eatProgress =  eatProgress;
    }
}
