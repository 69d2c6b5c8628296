/*
 * Runs a monster attack that the server starts and every client replays. Execute or JumpUp sets up
 * the attack, the server sends the current stage index to all clients through RpcAttackTask, and
 * EndAttackAniAction advances the index until _attackLength is reached. Stage 0 drifts toward the
 * target. Stage 1 dashes four units ahead, hitting nearby targets once each while a separate
 * explosion countdown runs. Stage 2 shakes the camera and ends after a delay. Two cancellation
 * sources, one for the stage and one for the explosion, are shared between these tasks, and
 * incoming damage is zeroed while an attack runs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Attacks;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public class BulletEnemyAttack : Attack, IWithData<Data.MonsterEntity>, IMonsterAttack
{
    /// <summary>
    /// Shader property id looked up once; SetFlashEffect writes the flash color into it.
    /// </summary>
    private static readonly int OverrideColor = Shader.PropertyToID("_OverrideColor");
    private static readonly int JumpUpHash = Animator.StringToHash("JumpUp");

    /// <summary>
    /// Number of stages EndAttackAniAction runs before it ends the attack; with the default 1, the
    /// first call ends it after stage 0.
    /// </summary>
    [SerializeField] private int _attackLength = 1;
    [SerializeField] private Transform _spinSpriteTransform;
    [SerializeField] private GameObject _upBody;
    [SerializeField] private GameObject _downBody;
    /// <summary>
    /// Length in seconds of the blinking and scaling phase after the one-second delay in
    /// ExplodeAnimation, so with 1.5 the explosion comes about 2.5 seconds after stage 1 starts.
    /// </summary>
    [SerializeField] private float _explodeTime = 1.5f;

    /// <summary>
    /// Targets already struck during stage 1, so each one takes only one hit per attack;
    /// OnAttackEnd clears it.
    /// </summary>
    private List<Entity> _attackedTargets = new List<Entity>();
    private SpriteRenderer[] _renderers;
    private MonsterStateController _monsterStateController;
    private Data.MonsterEntity _data;
    protected Movements.FlipByAgent FlipByAgent;
    protected Movement Movement;
    /// <summary>
    /// Token source for the running stage task; each AttackTask replaces it, and OnAttackEnd,
    /// CancelTask and the stages themselves after 0.5 seconds cancel it.
    /// </summary>
    private CancellationTokenSource _attackCancellationTokenSource;

    public Data.MonsterEntity Data
    {
        // Looked up lazily from the database by the entity's data id and cached; an assigned value
        // skips the lookup.
        get { return _data ??= Database.Search<Data.MonsterEntity>(CurrentEntity.Data.Id); }
        set { _data = value; }
    }

    private int _currentAttackIndex;
    private Item _item;
    private bool _isAttacking;
    private MaterialPropertyBlock _materialPropertyBlock;

    [SerializeField] private float _jumpUpDuration = 1f;

    [SerializeField] private AnimationCurve _explodeAnimationSpeedCurve;
    [SerializeField] private AnimationCurve _scaleAnimationSpeedCurve;
    [SerializeField] private Transform _spriteTransform;

    /// <summary>
    /// Kept apart from the stage source so the explosion countdown keeps running after the dash
    /// stage stops or the attack ends; only CancelTask and a new ExplodeAnimation cancel it.
    /// </summary>
    private CancellationTokenSource _explodeCancellationSource;

    protected override void Awake()
    {
        base.Awake();
        _renderers = GetComponentsInChildren<SpriteRenderer>(true).ToArray();
        FlipByAgent = GetComponent<Movements.FlipByAgent>();
        _item = GetComponent<Item>();
        Movement = GetComponent<Movement>();
        _monsterStateController = GetComponent<MonsterStateController>();

        // Registers the hook that zeroes damage while an attack runs.
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
    }

    protected override void OnDead(AttackEvent attackEvent)
    {
        base.OnDead(attackEvent);
        // Runs on every client so their local stage and explosion tasks stop as well.
        RpcCancelTask();
    }

    [ClientRpc]
    public void RpcCancelTask()
    {
        CancelTask();
    }

    private void CancelTask()
    {
        _explodeCancellationSource?.Cancel();
        _attackCancellationTokenSource?.Cancel();
    }

    private void OnTakeDamage(AttackEvent attackEvent)
    {
        // Outside an attack, damage passes through unchanged; during one its strength becomes 0,
        // so the monster takes no damage mid-attack.
        if (!_isAttacking)
        {
            return;
        }

        attackEvent.strength = 0;
    }

    public void ExecuteAttackAction()
    {
    }

    public void StartAttackAniAction()
    {
    }

    public override void OnAttackEnd()
    {
        // Resets the item sprite rotation that stage 1 sets.
        _item.itemSpriteTransform.rotation = Quaternion.Euler(0, 0, 0);
        _attackedTargets.Clear();
        _attackCancellationTokenSource?.Cancel();
        Movement.StopMove();
        // A fully transparent override color clears any red flash still showing.
        SetFlashEffect(new Color(0, 0, 0, 0));
        _isAttacking = false;
        _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        base.OnAttackEnd();
    }

    /// <summary>
    /// Advances to the next stage; with _attackLength 3, indexes 1 and 2 are started here and
    /// reaching 3 ends the attack.
    /// </summary>
    public void EndAttackAniAction()
    {
        _currentAttackIndex++;

        if (_attackLength <= _currentAttackIndex)
        {
            OnAttackEnd();
        }
        else
        {
            GoAttackAnimation();
            // Starts the stage on all clients; the animation call acts only on the server.
            RpcAttackTask(_currentAttackIndex);
        }
    }

    protected override void OnAttack(Vector2 direction)
    {
    }

    private void SetFlashEffect(Color overrideColor)
    {
        if (_renderers == null)
        {
            return;
        }

        // One block is reused for every renderer; reading each renderer's current block first
        // keeps its other properties and overwrites only the override color.
        _materialPropertyBlock ??= new MaterialPropertyBlock();

        foreach (var theRenderer in _renderers)
        {
            if (theRenderer == null)
            {
                continue;
            }

            theRenderer.GetPropertyBlock(_materialPropertyBlock);
            _materialPropertyBlock.SetColor(OverrideColor, overrideColor);
            theRenderer.SetPropertyBlock(_materialPropertyBlock);
        }
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        // Restores the lower body, sprite offset, scale and flash that stage 1 and the explosion
        // change, because a pooled object comes back in the state it left.
        _downBody.SetActive(true);
        _upBody.SetActive(false);
        _spinSpriteTransform.localPosition = Vector2.zero;
        _spriteTransform.localScale = Vector2.one;
        SetFlashEffect(new Color(0, 0, 0, 0));
    }

    public override void OnDespawned()
    {
        base.OnDespawned();
        _spriteTransform.localScale = Vector2.one;
        CancelTask();
    }

    /// <summary>
    /// Explosion countdown started by stage 1: it waits one second, then blinks red while scaling
    /// for _explodeTime seconds, and on the server finally explodes. Cancelling the token aborts
    /// the awaits, so Explode is not reached.
    /// </summary>
    private async UniTask ExplodeAnimation(Vector2 pos)
    {
        _explodeCancellationSource?.Cancel();
        // Linked to destroyCancellationToken so destroying the object also stops the countdown.
        _explodeCancellationSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        await UniTask.WaitForSeconds(1, cancellationToken: _explodeCancellationSource.Token);
        RpcPlayExplodeReadySound();
        var starTtime = Time.time;
        var color = Color.red;
        ExplodeScaleAnimation().Forget();
        // Shows a circular warning of radius 3.5 at the dash target, matching the explosion range
        // used in Explode.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, pos, pos, ExplosionManager.YRatio, 3.5f, true, 0.5f);

        while (Time.time - starTtime < _explodeTime && !_explodeCancellationSource.Token.IsCancellationRequested)
        {
            // The curve maps progress 0..1 to the half-period of the blink; if it gives 0.1 at
            // some point, that on/off cycle takes 0.2 seconds, so lower curve values blink faster.
            var time = _explodeAnimationSpeedCurve.Evaluate(Mathf.Clamp01((Time.time - starTtime) / _explodeTime));

            color.a = 0.65f;
            SetFlashEffect(color);
            await UniTask.WaitForSeconds(time, cancellationToken: _explodeCancellationSource.Token);

            color.a = 0;
            SetFlashEffect(color);
            await UniTask.WaitForSeconds(time, cancellationToken: _explodeCancellationSource.Token);
        }

        // Every client runs the countdown for its visuals, but only the server creates the damage
        // and releases the object.
        if (NetworkServer.active)
        {
            Explode();
        }
    }

    [ClientRpc]
    private void RpcPlayExplodeReadySound()
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Orester_Ignite,
            Position = transform.position,
            Volume = 1f,
            MinDistance = 0.5f,
            MaxDistance = 30f,
        });
    }

    private void Explode()
    {
        var explosionManager = ExplosionManager.Instance;
        var attackEvent = GetAttackEvent();
        var pos = (Vector3)CurrentEntity.CenterPos;
        var range = 3.5f;
        var attackTarget = CurrentEntity.AttackTargets;
        // Damages the monster's attack targets within 3.5 of its center, then returns the monster
        // itself to the pool.
        explosionManager.CreateExplosion(attackEvent, pos, range, default, attackTarget);

        NetworkPoolManager.Release(gameObject);
    }

    /// <summary>
    /// With requiresAuthority false any client can request this; the RPC then releases the object
    /// only where the server is active.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void WaitAndRelease()
    {
        RpcWait();
    }

    [ClientRpc]
    private void RpcWait()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        NetworkPoolManager.Release(gameObject);
    }

    private async UniTask ExplodeScaleAnimation()
    {
        var starTtime = Time.time;

        // Runs every frame until the explosion token is cancelled, for example by CancelTask;
        // progress clamps to 1 after _explodeTime, so the scale holds at the curve's end value
        // from then on.
        while (_explodeCancellationSource.Token.IsCancellationRequested == false)
        {
            var progress = Mathf.Clamp01((Time.time - starTtime) / _explodeTime);
            _spriteTransform.localScale = _scaleAnimationSpeedCurve.Evaluate(progress) * Vector2.one;
            await UniTask.Yield(_explodeCancellationSource.Token);
        }
    }

    [ClientRpc]
    private void RpcAttackTask(int index)
    {
        AttackTask(index).Forget();
    }

    /// <summary>
    /// Runs one stage on each machine; the previous stage's token is cancelled first, so that stage
    /// stops at its next await. Hit detection and ending the attack happen only on the server.
    /// </summary>
    async UniTask AttackTask(int index)
    {
        _attackCancellationTokenSource?.Cancel();
        _attackCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        var startTime = Time.time;

        switch (index)
        {
            case 0: // 추적
                while (_attackCancellationTokenSource.Token.IsCancellationRequested == false)
                {
                    await UniTask.Yield(_attackCancellationTokenSource.Token);

                    if (SearchTarget.TargetEntity == null ||
                        SearchTarget.TargetEntity is LivingEntity livingEntity && livingEntity.IsDead)
                    {
                        if (NetworkServer.active)
                        {
                            OnAttackEnd();
                        }

                        break;
                    }

                    // Speed falls linearly to 0 over 0.5 seconds; at 0.25 seconds the ratio is
                    // 0.5, so the step is 0.35 units per second times deltaTime.
                    var ratio = 1 - Mathf.Clamp01((Time.time - startTime) / 0.5f);

                    NetworkDirection = ((Vector2)(SearchTarget.TargetEntity.transform.position - transform.position)).normalized;
                    transform.position += (Vector3)Direction * (0.7f * Time.deltaTime * ratio);
                    FlipByAgent.WatchAttackDirection(Direction);

                    // Stage 0 stops itself after 0.5 seconds without ending the attack; the next
                    // stage comes from EndAttackAniAction.
                    if (Time.time - startTime > 0.5f)
                    {
                        _attackCancellationTokenSource.Cancel();
                    }
                }

                break;

            case 1: // 폭발
                RpcPlayFlySound();
                // Points the item sprite along Direction, adding 180 degrees when the entity faces
                // left; for Direction (0, 1) that is 90, or 270 when facing left.
                _item.itemSpriteTransform.rotation =
                    Quaternion.Euler(0, 0,
                        Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg +
                        (CurrentEntity.Watching.IsWatchingLeft ? 180 : 0));
                // Dash target four units ahead; the explosion countdown is aimed there as well.
                var targetPos = (Vector2)transform.position + Direction * 4;
                ExplodeAnimation(targetPos).Forget();

                // Upward dashes show the upper body with a small sprite offset; all other dashes
                // use the lower body.
                if (Direction.y > 0)
                {
                    _upBody.SetActive(true);
                    _downBody.SetActive(false);
                    _spinSpriteTransform.localPosition = new Vector3(0, 0.036f, 0);
                }
                else
                {
                    _upBody.SetActive(false);
                    _downBody.SetActive(true);
                    _spinSpriteTransform.localPosition = Vector2.zero;
                }

                Movement.MoveToTarget(targetPos, 1f, Ease.InCirc);

                while (_attackCancellationTokenSource.Token.IsCancellationRequested == false)
                {
                    await UniTask.Yield(_attackCancellationTokenSource.Token);

                    if (SearchTarget.TargetEntity == null ||
                        SearchTarget.TargetEntity is LivingEntity livingEntity && livingEntity.IsDead)
                    {
                        if (NetworkServer.active)
                        {
                            OnAttackEnd();
                        }

                        break;
                    }

                    if (NetworkServer.active)
                    {
                        // Checks a 0.3 radius around the monster's center each frame; the returned
                        // list is disposed at the end of the block.
                        using var list = CurrentEntity.GetAttackTargetsInRange(CurrentEntity.AttackTargets, 0.3f, out var resultList, CurrentEntity.CenterPos);

                        foreach (var hit in resultList)
                        {
                            if (!_attackedTargets.Contains(hit))
                            {
                                // Dead targets are skipped and not recorded.
                                if (hit != null && hit.IsDead)
                                {
                                    continue;
                                }

                                _attackedTargets.Add(hit);
                                AttackTarget(hit);
                            }
                        }
                    }

                    // The hit window closes after 0.5 seconds while the explosion countdown keeps
                    // running.
                    if (Time.time - startTime > 0.5f)
                    {
                        _attackCancellationTokenSource.Cancel();
                    }
                }

                break;

            case 2: // 점프
                // Shakes the camera and waits _jumpUpDuration, and then the server ends the
                // attack.
                MonoSingleton<ShakeCamera>.Instance.GoShake(3, 0.5f);

                await UniTask.WaitForSeconds(_jumpUpDuration, cancellationToken:
                    _attackCancellationTokenSource.Token);

                if (NetworkServer.active)
                {
                    OnAttackEnd();
                }

                break;
        }
    }
    
    [ClientRpc]
    private void RpcPlayFlySound()
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Orester_BulletFly,
            Position = transform.position,
            Volume = 0.4f,
            MinDistance = 0.5f,
            MaxDistance = 8f
        });
    }

    /// <summary>
    /// Starts an attack at stage 0; the stage is sent to clients only when the server is active. A
    /// zero direction falls back to facing right for the network direction, while the flip gets the
    /// raw value.
    /// </summary>
    public override void Execute(Vector2 direction)
    {
        _isAttacking = true;
        ResetCoolTime();
        Status = AttackStatus.Attacking;
        NetworkDirection = direction == Vector2.zero ? Vector2.right : direction;
        FlipByAgent.WatchAttackDirection(direction);
        OnStartAttack();
        _currentAttackIndex = 0;

        if (NetworkServer.active)
        {
            RpcAttackTask(_currentAttackIndex);
        }

        // Stops the monster's own movement until OnAttackEnd or QuitAttackAnimationState removes
        // the condition.
        _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        GoAttackAnimation();
    }

    public void GoAttackAnimation()
    {
        // Only the server drives the animator; the stage index selects the animation played.
        if (NetworkServer.active)
        {
            AttackAnimation?.SetAttackValue(_currentAttackIndex);
            AttackAnimation?.OnAttack();
        }
    }

    public void QuitAttackAnimationState()
    {
        _monsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
    }

    /// <summary>
    /// Server-only start that goes straight to stage 2.
    /// </summary>
    public void JumpUp()
    {
        if (!NetworkServer.active)
        {
            return;
        }

        _isAttacking = true;
        ResetCoolTime();
        Status = AttackStatus.Attacking;
        OnStartAttack();
        _currentAttackIndex = 2;

        if (NetworkServer.active)
        {
            RpcAttackTask(_currentAttackIndex);
        }

        _monsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);
        GoAttackAnimation();
    }
}
