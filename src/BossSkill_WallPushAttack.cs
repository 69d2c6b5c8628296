/*
 * A boss skill that walks the boss toward a randomly chosen player, plays a push animation on the
 * side of the hand nearest that player, and later drops a pooled wall that slides downward and
 * damages players caught under it. Skill moves the boss to an x clamped to the wall's width, at a
 * height from the wall center, then sets _curHand and _isRight. WaitOnAttack reads that state when
 * SetSkillLength is called, so Skill must run first. After attackTime it spawns the wall and moves
 * it with curve-shaped speed until it reaches WallEndPosition. StopSkill explodes the active wall
 * and clears the reference.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using MemoryPack;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class BossSkill_WallPushAttack : BossSkillHolder
{
    /// <summary>
    /// Animator triggers for the push attack; Skill picks one from _isRight after adjusting it for
    /// the boss's flip state.
    /// </summary>
    public static readonly int RightWallPushAttackHash = Animator.StringToHash("RightWallPushAttack");
    public static readonly int LeftWallPushAttackHash = Animator.StringToHash("LeftWallPushAttack");
    
    /// <summary>
    /// Candidate hands for GetNearestHandToPlayer; null entries are skipped.
    /// </summary>
    [SerializeField] private List<Transform> _handTransforms = new();
    [SerializeField] private WallBossWall _wallPushAttackPrefab;
    /// <summary>
    /// Peak downward speed. It is multiplied by _animationCurve evaluated over
    /// _wallSpeedAnimationDuration seconds, and after that time the curve is held at its value for
    /// t = 1.
    /// </summary>
    [SerializeField] private float _wallMoveSpeed = 5f;
    [SerializeField] private float _wallSpeedAnimationDuration = 0.5f;
    /// <summary>
    /// Hit box, in world units, used by CheckPlayerIsInFrontOfWall: x is the full width centered on
    /// the wall, and y is the height reaching downward from the wall's y.
    /// </summary>
    [SerializeField] private Vector2 _squareCheckSize = new(1, 1);
    [SerializeField] private AnimationCurve _animationCurve;
    /// <summary>
    /// Horizontal distance from the boss to the wall spawn point. It is also added to 3 when asking
    /// the controller for the wall width.
    /// </summary>
    [SerializeField] private float _handRange = 3;
    [SerializeField] private float _minDistanceFromPreviousRandom = 0.3f;
    [SerializeField] private int _maxRetryCount = 10;
    /// <summary>
    /// Passed to GetWallCenterPosition to choose the y the boss moves to before attacking.
    /// </summary>
    [SerializeField] private float _attackPositionRatio = 0.8f;
    
    private WallBoss _wallBoss;
    /// <summary>
    /// Set in Skill in world terms (true when the hand is right of the boss) and read by
    /// WaitOnAttack for the spawn side and the wall direction.
    /// </summary>
    private bool _isRight;
    private Transform _curHand;
    private WallBossWall _wall;
    
    /// <summary>
    /// Compares distances in 2D, so z is ignored. Because the comparison is strict, a tie keeps the
    /// earlier hand in the list. Returns null when the list is empty or holds only nulls.
    /// </summary>
    private Transform GetNearestHandToPlayer(Player player)
    {
        if (_handTransforms.Count == 0)
        {
            return null;
        }
        
        Transform nearest = null;
        float minDistance = float.MaxValue;
        Vector3 playerPos = player.transform.position;
        
        foreach (Transform handTransform in _handTransforms)
        {
            if (handTransform == null)
            {
                continue;
            }
            
            float distance = Vector2.Distance(playerPos, handTransform.position);
            if (distance < minDistance)
            {
                minDistance = distance;
                nearest = handTransform;
            }
        }
        
        return nearest;
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Null when the boss is not a WallBoss, and Skill then stops at its first check.
        _wallBoss = bossBase as WallBoss;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetBool(BossMove.IsMove, true);

        if (_wallBoss == null || _wallBoss.WallBossController == null)
        {
            StopSkill();
            return;
        }

        // Half-width of the allowed x range around WorldBound.Center.x.
        float wallWide = _wallBoss.WallBossController.GetWallWide(_handRange + 3);

        List<PlayerObjectController> players = PlayerManager.Players;
        if (players.Count == 0)
        {
            StopSkill();
            return;
        }
        
        PlayerObjectController randomPlayer = players.RandomPick();
        if (randomPlayer?.Player == null)
        {
            StopSkill();
            return;
        }

        Vector2 wallCenterPosition = _wallBoss.WallBossController.GetWallCenterPosition(_attackPositionRatio);

        float playerWorldPosX = randomPlayer.Player.transform.position.x;
        float leftBound = WorldBound.Center.x - wallWide;
        float rightBound = WorldBound.Center.x + wallWide;
        // Example: center x 0, wallWide 5, player at x 8 gives 5, so the boss never leaves the
        // wall span.
        float clampedPos = Mathf.Clamp(playerWorldPosX, leftBound, rightBound);

        Vector3 targetPosition = new Vector3(
            clampedPos,
            wallCenterPosition.y,
            0);

        float distance = Vector2.Distance(CurrentEntity.transform.position, targetPosition);
        // Travel takes 0.15 seconds per unit, so 10 units take 1.5 s. The await below uses the
        // same duration so the boss has arrived before the hand is chosen.
        float duration = distance * 0.15f;
        
        BossMove.MoveToTarget(targetPosition, duration, Ease.Linear);

        Vector3 watchDir = (targetPosition - CurrentEntity.transform.position).normalized;
        BossWatch.SetWatchDir(watchDir);

        await UniTask.WaitForSeconds(duration, cancellationToken: cancellationToken);

        BossAnimator.SetBool(BossMove.IsMove, false);

        _curHand = GetNearestHandToPlayer(randomPlayer.Player);
        if (!_curHand)
        {
            StopSkill();
            return;
        }

        // The value is inverted for the trigger when the boss is not flipped, then inverted back,
        // so only the animation choice depends on the flip. Example: hand on the right, not
        // flipped: LeftWallPushAttack plays and _isRight stays true.
        _isRight = _curHand.position.x > CurrentEntity.transform.position.x;

        if (!CurrentEntity.ScaleController.IsFlipped)
        {
            _isRight = !_isRight;
        }

        BossAnimator.SetTrigger(_isRight ? RightWallPushAttackHash : LeftWallPushAttackHash);

        if (!CurrentEntity.ScaleController.IsFlipped)
        {
            _isRight = !_isRight;
        }
        
        // With no token source left, WaitOnAttack would stop immediately, so the skill is ended
        // here.
        if (SkillCancellationTokenSource == null)
        {
            StopSkill();
        }
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        // Fire-and-forget; the caller does not wait for the wall sequence or observe its failures.
        WaitOnAttack(length, attackTime, speedMultiplier).Forget();
    }

    protected async UniTask WaitOnAttack(float length, float attackTime, float speedMultiplier)
    {
        if (_curHand == null || SkillCancellationTokenSource == null)
        {
            StopSkill();
            return;
        }

        // Computed from the boss position before the wait. Example: boss x 2, _handRange 3, right
        // side gives x 5.
        Vector3 wallSpawnPoint = CurrentEntity.transform.position + Vector3.right * (_isRight ? 1f : -1f) * _handRange;
        
        // Only attackTime is used for the delay; length and speedMultiplier do not affect it.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        
        _wall = NetworkPoolManager.Get(_wallPushAttackPrefab, wallSpawnPoint, Quaternion.identity);
        _wall.SetDirection(_isRight);
        RpcPlayWallThrowSound();

        if (_wall == null)
        {
            StopSkill();
            return;
        }

        // The position is tracked locally and written to the wall each frame; this loop is the
        // only place the wall moves.
        Vector3 pos = _wall.transform.position;
        float startTime = Time.time;

        while (SkillCancellationTokenSource != null && !SkillCancellationTokenSource.IsCancellationRequested)
        {
            float elapsedTime = Time.time - startTime;
            // Example: duration 0.5 s, 0.25 s elapsed: t = 0.5 and speed = _wallMoveSpeed ×
            // curve(0.5).
            float t = Mathf.Clamp01(elapsedTime / _wallSpeedAnimationDuration);
            float speed = _wallMoveSpeed * _animationCurve.Evaluate(t);
            pos += Vector3.down * Time.deltaTime * speed;
            _wall.transform.position = pos;
            
            // Without a controller this test never passes, and the loop ends only through
            // cancellation.
            if (_wallBoss != null && _wallBoss.WallBossController != null && 
                pos.y <= _wallBoss.WallBossController.WallEndPosition.y)
            {
                break;
            }

            await UniTask.Yield(SkillCancellationTokenSource.Token);
        }

        // Every player is tested against the wall's last position once, after the descent ends.
        foreach (PlayerObjectController playerController in PlayerManager.Players)
        {
            if (CheckPlayerIsInFrontOfWall(playerController.Player, pos))
            {
                AttackTarget(playerController.Player);
            }
        }
        
        // After cancellation this returns without notifying the boss and without calling StopSkill
        // from here.
        if (SkillCancellationTokenSource == null || SkillCancellationTokenSource.IsCancellationRequested)
        {
            return;
        }

        if (_wallBoss != null)
        {
            _wallBoss.OnWallPushAttack();
        }
        
        StopSkill();
    }

    /// <summary>
    /// Runs on clients and plays the throw sound at the boss's position.
    /// </summary>
    [ClientRpc]
    private void RpcPlayWallThrowSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.WallMan_SmallWallThrow,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 2f,
            MaxDistance = 30f
        });
    }

    /// <summary>
    /// Looks for an IDamageTaker on the target, then on its parents. Knockback points from the boss
    /// center to the target, or from pos when one is given. A pos of exactly (0,0) counts as not
    /// given. Damage is the IgnoreRolling type, and the method returns false when the boss may not
    /// damage the target.
    /// </summary>
    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
        IDamageTaker damageTaker = target.GetComponent<IDamageTaker>() ??
                                 target.GetComponentInParent<IDamageTaker>();

        if (damageTaker is null || !BossBase.CurrentEntity.CanDamage(target))
        {
            return false;
        }
        
        Vector2 direction;

        direction = (target.CenterPos - BossBase.CurrentEntity.CenterPos).normalized;

        if (pos != Vector2.zero)
        {
            direction = (target.CenterPos - pos).normalized;
        }
        
        AttackEvent attackEvent = new AttackEventBuilder(BossBase.CurrentEntity, GetDamage)
            .SetDamageType(DamageType.IgnoreRolling)
            .SetTarget(target)
            .SetDirection(direction.normalized)
            .SetStrength(Data.KnockBackPower)
            .SetKnockBackTime(BossBase.CurrentEntity.Stat.KnockBackTime.Value)
            .CalculateCritical(BossBase.CurrentEntity)
            .Build();

        damageTaker.TakeDamage(attackEvent);
        return true;
    }

    /// <summary>
    /// The box spans half the width on each side of the wall x, and from one box height below the
    /// wall up to the wall y. Example: wall (0,-2), size (1,1): x in [-0.5,0.5], y in [-3,-2].
    /// </summary>
    private bool CheckPlayerIsInFrontOfWall(Player player, Vector2 wallPos)
    {
        Vector3 playerPos = player.transform.position;
        
        return playerPos.x >= wallPos.x - _squareCheckSize.x / 2 &&
               playerPos.x <= wallPos.x + _squareCheckSize.x / 2 &&
               playerPos.y >= wallPos.y - _squareCheckSize.y &&
               playerPos.y <= wallPos.y;
    }

    /// <summary>
    /// Clearing _wall means a second call does not explode the same wall again.
    /// </summary>
    public override void StopSkill()
    {
        base.StopSkill();
        _wall?.Explode();
        _wall = null;
    }

    /// <summary>
    /// Draws the hit box relative to this object's transform, not the wall, as an editor aid.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawWireCube(transform.position + Vector3.down * _squareCheckSize.y / 2, new Vector3(_squareCheckSize.x, _squareCheckSize.y, 0));
    }
}
