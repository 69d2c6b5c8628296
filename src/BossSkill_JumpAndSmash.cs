/*
 * Runs a jump-and-slam for an EaterBoss. The boss picks a landing point, predicted ahead for
 * players and capped by MaxMoveDistance, then clamped inside the world. It tweens there with its
 * root collider off, then eats nearby non-player items and deals area damage on landing. Every
 * phase duration is divided by the entity's AttackSpeed stat. StopSkill restores grounding, the
 * collider and the sorting order. Collisions while the skill is active route to a server command
 * that can eat a grounded player's held item inside the elliptical range.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_JumpAndSmash : BossSkillHolder 
{
    [SerializeField] protected float MaxMoveDistance = 7f;
    [SerializeField] private float _startStartWaitTime = 0f;
    [SerializeField] private float _startWaitTime = 0.5f;
    [SerializeField] private float _moveTime = 1f;
    [SerializeField] private float _moveAndWaitTime = 0.5f;
    [SerializeField] private float _endWaitTime = 0.5f;
    [SerializeField] private float _attackRange = 1.5f;
    [SerializeField] private float _futureRatio = 1f;
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private float _camereaShakeStrength = 2.5f;
    [SerializeField] private float _cameraShakeTime = 0.5f;
    [SerializeField] private float _effectScale = 1f;
    [SerializeField] private GameObject _skillEffectPrefab;
    [SerializeField] protected SoundEnum _soundEnum = SoundEnum.Eater_Land;
    [SerializeField] protected bool IsEatable = true;
    [SerializeField] private float _jellyChance = 0.3f;

    protected EaterBoss EaterBoss;
    /// <summary>
    /// False after Init, so the first cast skips the _startStartWaitTime delay and every later cast
    /// waits it first.
    /// </summary>
    private bool _hasBeenUsed;
    
    protected Vector3 TargetPosition;
    
    protected float AttackSpeed = 1f;

    public virtual int JumpTrigger => Animator.StringToHash("Jump"); 
    
    protected float AttackRange => _attackRange;
    /// <summary>
    /// Vertical squash factor for ground-plane circles. At the default 45° it is cos 45° ≈ 0.707,
    /// so ranges are ellipses about 0.7 times as tall as they are wide.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad)); 

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        EaterBoss = (EaterBoss)bossBase;
        _hasBeenUsed = false;
    }
    
    protected virtual Vector3? GetTargetPos()
    {
        if (EaterBoss == null)
        {
            return null;
        }
                
        if (Target == null)
        {
            return null;
        }
        
        Vector3 targetPosition = Target.transform.position;
        if (Target is Player player)
        {
            // Leads a player by the time until landing. With the defaults, (0.5 + 1 + 0.5) /
            // AttackSpeed 1 × _futureRatio 1 gives a 2 second prediction.
            targetPosition = player.GetFuturePosition((_moveAndWaitTime + _moveTime + _startWaitTime) / AttackSpeed * _futureRatio);
        }

        Direction = (targetPosition - transform.position).normalized;

        // A target farther than MaxMoveDistance (7) is replaced by a point 7 units along
        // Direction, shifted sideways by a random -2.5 to 2.5 units.
        if (Vector2.Distance(targetPosition, transform.position) > MaxMoveDistance) 
        {
            Vector3 randomDirection = Vector2.Perpendicular(Direction) * Random.Range(-2.5f, 2.5f);
            targetPosition = transform.position + (Vector3)Direction * MaxMoveDistance + randomDirection;
        }
        
        // The margin keeps the landing ellipse inside the world. With _attackRange 1.5 and
        // BossScale 1, dangerRange is 1.5 × 1.5 × 0.8 = 1.8 horizontally and 1.8 × 0.707 ≈ 1.27
        // vertically. The result is also stored in TargetPosition for subclasses.
        float dangerRange = AttackRange * EaterBoss.BossScale * 1.5f * 0.8f;
        TargetPosition = WorldBound.Clamp(targetPosition, new Vector2(dangerRange, dangerRange * YRatio));
        
        return TargetPosition;
    }

    private void SetAttackSpeed()
    {
        AttackSpeed = CurrentEntity.Stat.AttackSpeed.Value;
    }
    
    /// <summary>
    /// Runs on every exit path of Skill. The EaterBoss check covers the case where Init never ran.
    /// </summary>
    public override void StopSkill()
    {
        base.StopSkill();

        if (EaterBoss == null)
        {
            return;
        }
        EaterBoss.IsGrounded = true;
        RpcActiveRootCollider(true);
        BossBase.SetSortingOrder(0);
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        // The _startStartWaitTime delay applies only from the second cast onward.
        if (_hasBeenUsed)
        {
            await UniTask.WaitForSeconds(_startStartWaitTime, cancellationToken: cancellationToken);
        }

        _hasBeenUsed = true;
        SetAttackSpeed();
        
        if (EaterBoss == null)
        {
            Debug.LogError("EaterBoss is null");
            StopSkill();
            return;
        }
        
        BossAnimator.SetTrigger(JumpTrigger);
        
        // Higher AttackSpeed shortens every wait. At AttackSpeed 2 the default 0.5 second wind-up
        // becomes 0.25 seconds and the 1 second flight becomes 0.5 seconds.
        await UniTask.WaitForSeconds(_startWaitTime / AttackSpeed, cancellationToken: cancellationToken);
        // The root collider stays off while airborne and is turned back on in StopSkill.
        RpcActiveRootCollider(false);
        
        Vector3? targetPosition = GetTargetPos();
        // No target or no EaterBoss aborts the skill. StopSkill turns the collider back on.
        if (targetPosition == null)
        {
            StopSkill();
            return;
        }
        
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, TargetPosition, 
            TargetPosition, (_moveTime + _moveAndWaitTime) / AttackSpeed, _attackRange * EaterBoss.BossScale * 1.5f, true, YRatio, false, 0, EaterBoss.CurrentEntity);

        EaterBoss.IsGrounded = false;
        BossMove.MoveToTarget(targetPosition.Value, _moveTime / AttackSpeed, DG.Tweening.Ease.Linear);
        BossWatch.SetWatchDir(Direction, _moveTime / 3f / AttackSpeed, DG.Tweening.Ease.Linear);
        await UniTask.WaitForSeconds(_moveTime / 2f / AttackSpeed, cancellationToken: cancellationToken);
        // Midway through the flight the boss is drawn above other sprites, and this is reset to 0
        // after landing.
        BossBase.SetSortingOrder(1);
        
        await UniTask.WaitForSeconds(_moveTime / 2f / AttackSpeed, cancellationToken: cancellationToken);
        BossMove.StopMove();
        
        await UniTask.WaitForSeconds(_moveAndWaitTime / AttackSpeed, cancellationToken: cancellationToken);
        // Items within the warned radius are eaten unless isPlayerItem is set. Items players hold
        // are handled by CmdOnEntityCollision instead.
        if (IsEatable)
        {
            Item[] items = ItemManager.GetItemsInRange(targetPosition.Value, _attackRange * EaterBoss.BossScale * 1.5f).ToArray();
            foreach (Item item in items)
            {
                if (item.isPlayerItem)
                {
                    continue;
                }
                EaterBoss.EatFood(item);
            }
        }
        
        EaterBoss.RandomDestruct();
        EaterBoss.IsGrounded = true;
        float range = _attackRange * EaterBoss.BossScale;
        float yRatio = YRatio;
        RpcAttackInRange(range, default, yRatio, true);
        SpawnSkillEffect1();
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = _soundEnum,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 10f,
        });
        BossBase.SetSortingOrder(0);
        
        await UniTask.WaitForSeconds(_endWaitTime/ AttackSpeed, cancellationToken: cancellationToken);
        
        // A cancelled wait reaches StopSkill, which re-enables the root collider.
        if (cancellationToken.IsCancellationRequested)
        {
            StopSkill();
            return;
        }
        OnAttackEnd();
        return;
    }
    
    public override void OnAttackEnd()
    {
        // StopSkill turns the root collider back on.
        StopSkill();
    }
    
    /// <summary>
    /// In the editor, looks up EaterBoss from the root when Init has not run, and draws the same
    /// ellipse used for the warning and for eating.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (EaterBoss == null)
        {
            EaterBoss = transform.root.GetComponent<EaterBoss>();
            if (EaterBoss == null)
            {
                return;
            }
        }
        
        Gizmos.color = Color.red;
        float range = _attackRange * EaterBoss.BossScale * 1.5f;
        GizmosExtensions.DrawWireArc2(transform.position, Vector3.forward, 360, range, 20, YRatio);
    }
    
    [Command(requiresAuthority = false)] // 서버에서 실행
    protected void CmdOnEntityCollision(Entity target)
    {
        if (!IsEatable)
        {
            return;
        }

        if (EaterBoss == null || target == null)
        {
            return;
        }

        // Only a player's held item that is grounded and inside the ellipse is eaten. An item that
        // is not grounded is left alone.
        if (target is Player player && player.Item != null && player.Item.IsGrounded && IsInAttackRange(player)) 
        {
            EaterBoss.EatFood(player.Item);
        }
    }

    /// <summary>
    /// The y offset is scaled by 1 / YRatio to test against an ellipse. With range 2.25 and YRatio
    /// 0.707, an offset of (0, 1.5) becomes (0, 2.12). Its squared length is 4.5, which is at most
    /// 5.06, so the target is in range.
    /// </summary>
    private bool IsInAttackRange(Entity target)
    {
        float range = _attackRange * EaterBoss.BossScale * 1.5f;
        Vector2 offset = target.transform.position - BossBase.transform.position;
        if (YRatio > 0f)
        {
            offset.y /= YRatio;
        }
        return offset.sqrMagnitude <= range * range;
    }

    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
        if (target == null)
            return false;
        
        // A player whose Item exists but is not grounded cannot be hit. Everything else falls
        // through to the base check.
        if (target is Player player)
        { 
            if (player.Item != null && !player.Item.IsGrounded)
                return false;
            return base.AttackTarget(target, pos);
          
        }
        else
        {
            return base.AttackTarget(target, pos);
        }
    }

    protected override void OnEntityCollision(Entity target, Vector2 pos)
    {
        base.OnEntityCollision(target, pos);
        // The base collision handling runs first, then the server decides whether anything is
        // eaten.
        CmdOnEntityCollision(target);
    }

    /// <summary>
    /// As a ClientRpc this toggles the collider on every client, and it does nothing when
    /// RootCollider is null.
    /// </summary>
    [ClientRpc]
    protected void RpcActiveRootCollider(bool active)
    {
        if (CurrentEntity.RootCollider != null)
        {
            CurrentEntity.RootCollider.enabled = active;
        }
    }

    [ClientRpc]
    protected void SpawnSkillEffect1()
    {
        // Shakes each client's camera, then spawns the landing effect at the boss's position when
        // a prefab is set.
        MonoSingleton<ShakeCamera>.Instance.GoShake(_camereaShakeStrength, 0.5f);
        
        if (_skillEffectPrefab != null)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_skillEffectPrefab, BossBase.transform.position);
        }
    }
}
