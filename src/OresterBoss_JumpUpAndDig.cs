/*
 * Runs a multi-round boss attack that surfaces under one player and then burrows toward a second
 * player to hit again, for up to _attackCount rounds. Skill first picks the two players nearest a
 * random point inside the world bounds, and after each round picks again around the boss's own
 * position. Each round switches OresterBoss between Normal and InTheGround and turns the root
 * collider off; StopSkill turns it back on. A round counter kept across skill uses sends the boss
 * into GoGroggy once it reaches _groggyCount, which ends the skill early.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using R3;
using UnityEngine;

public class OresterBoss_JumpUpAndDig : BossSkillHolder
{
    private static readonly int JumpUpAndDigHash = Animator.StringToHash("JumpUpAndDig");

    /// <summary>
    /// |cos(_floorAngle)|, so the default 45 gives about 0.707; it is passed as the last argument
    /// of every RpcAttackInRangePosition call in this skill.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    
    
    [SerializeField] private float _warningDaley = 1f;
    [SerializeField] private float _startDaley = 1f;
    [SerializeField] private float _moveTime = 1f;
    [SerializeField] private float _moveAndDaleyTime = 1f;
    [SerializeField] private float _stopTime = 1f;
    
    
    [SerializeField] private float attackRange = 1.5f;
    [SerializeField] private float _attackDaley = 0.5f;
    [SerializeField] private int _attackCount = 4;
    [SerializeField] private float _floorAngle = 45f;
    
    [SerializeField] private ParticleSystem _digEffect;
    [SerializeField] private ParticleSystem _digUpEffect;
    
    [SerializeField] private int _minGroggyCount = 2;
    [SerializeField] private int _maxGroggyCount = 6;
    
    private OresterBoss _oresterBoss;
    
    private int _count = 0;
   
    private int _groggyCount = 2;

    /// <summary>
    /// The skill can only be picked while the boss is underground, which is also the state each
    /// full round returns to.
    /// </summary>
    public override bool IsAttackable => _oresterBoss.HasState(OresterBoss.OresterState.InTheGround);

    /// <summary>
    /// Turns the root collider back on, because each round disables it after the surfacing hit;
    /// Skill calls this on each of its return paths, including the groggy one.
    /// </summary>
    public override void StopSkill()
    {
        if (CurrentEntity.RootCollider != null)
        {
            CurrentEntity.RootCollider.enabled = true;
        }
        
        base.StopSkill();
        BossMove.StopMove();
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Fails at setup if this is attached to any boss other than OresterBoss, since every round
        // reads and sets OresterBoss state.
        _oresterBoss = bossBase as OresterBoss  ?? throw new Exception("OresterBoss_JumpUpAndDig: BossBase is not OresterBoss");
    }
    


    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        //랜덤 위치
        var bounds = WorldBound.Collider2D.bounds;
        var randomPos = new Vector2(UnityEngine.Random.Range(bounds.min.x, bounds.max.x), UnityEngine.Random.Range(bounds.min.y, bounds.max.y));
        
        //가장 가까운 유저 뽑기
        var (firstPlayer, secondPlayer) = GetPlayer(randomPos);
        
        for(int i = 0; i < _attackCount; i++)
        {
            // GetPlayer returns nulls when nobody is alive and targetable, so the players are
            // rechecked after each wait before their positions are read.
            if (firstPlayer == null || secondPlayer == null)
            {
                StopSkill();
                return;
            }

            var firstPos = firstPlayer.transform.position;
        
            // Starts a move toward the first player that spans _warningDaley + _attackDaley, but
            // only _attackDaley passes before the position is read again and a new move is issued;
            // with the defaults, 0.5 s of a 1.5 s move.
            BossMove.MoveToTarget(firstPos, _warningDaley + _attackDaley, Ease.Linear);
        
            await UniTask.Delay((int)(_attackDaley * 1000), cancellationToken: cancellationToken);
            
            if (firstPlayer == null || secondPlayer == null)
            {
                StopSkill();
                return;
            }

            firstPos = firstPlayer.transform.position;
            // The warning circle has radius attackRange and lasts _warningDaley, the same time the
            // boss waits before the surfacing hit.
            NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, firstPos,firstPos, _warningDaley, attackRange, true, 0.5f, false);
            
            //이동한 방향 계산
            BossMove.MoveToTarget(firstPos, _warningDaley, Ease.Linear);
            var targetPosition = secondPlayer.transform.position;

            // When only one player is alive, both slots hold that player, so this difference is
            // zero and the normalized direction is the zero vector.
            Direction = (targetPosition - firstPos).normalized;
       
            BossWatch.SetWatchDir(Direction);
        
            //_warningDaley 만큼 가만히 있는다.
            await UniTask.Delay((int)(_warningDaley * 1000), cancellationToken: cancellationToken);
            
            // 이제 땅파는 애니메이션 실행
            BossAnimator.SetTrigger(JumpUpAndDigHash);
            // After surfacing, the boss stays Normal for the rest of the round until the stop
            // wait, the lost-player exit or the end of all rounds sets it back to InTheGround.
            _oresterBoss.SetState(OresterBoss.OresterState.Normal);
            RpcAttackInRangePosition(attackRange, firstPos, YRatio);
            RpcShakeCamera();
            if (CurrentEntity.RootCollider != null)
            {
                CurrentEntity.RootCollider.enabled = false;
            }
            
            SpawnSkillEffect1();

            targetPosition = secondPlayer.transform.position;
            Direction = (targetPosition - firstPos).normalized;
       
            BossWatch.SetWatchDir(Direction);

            // After this wait only secondPlayer is rechecked, because firstPos is a copied vector
            // and the first player is no longer read this round.
            await UniTask.Delay((int)(_startDaley * 1000), cancellationToken: cancellationToken);

            if (secondPlayer == null)
            {
                _oresterBoss.SetState(OresterBoss.OresterState.InTheGround);
                StopSkill();
                return;
            }
        
            targetPosition = secondPlayer.transform.position;
            Direction = (targetPosition - firstPos).normalized;
       
            BossWatch.SetWatchDir(Direction);
            // The chase has two parts: a full-length move starts, and after half of _moveTime the
            // target is read again and a half-length move is issued toward the new spot.
            BossMove.MoveToTarget(targetPosition, _moveTime, Ease.Linear);
            await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);

            targetPosition = secondPlayer.transform.position;
            Direction = (targetPosition - firstPos).normalized;
       
            BossWatch.SetWatchDir(Direction);
            BossMove.MoveToTarget(targetPosition, _moveTime / 2, Ease.Linear);
            // The warning lasts the remaining half move plus _moveAndDaleyTime, which matches the
            // two waits before the hit (0.5 + 1 = 1.5 s with the defaults); the hit lands on
            // targetPosition as read here.
            NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, targetPosition, targetPosition, _moveTime / 2 + _moveAndDaleyTime, attackRange, true, 0.5f, false);
            await UniTask.WaitForSeconds(_moveTime / 2, cancellationToken: cancellationToken);

            await UniTask.Delay((int)(_moveAndDaleyTime * 1000), cancellationToken: cancellationToken);
            RpcAttackInRangePosition(attackRange, targetPosition, YRatio);
            RpcShakeCamera();
            
            // _count is a field, so rounds add up across separate uses of the skill and reset only
            // when the groggy threshold is met; with _groggyCount 2, a fresh count ends in groggy
            // after round two.
            _count++;

            if (_count >= _groggyCount)
            {
                _count = 0;
                StopSkill();
                // Groggy starts without being awaited, and on this path the boss is left in Normal
                // state.
                _oresterBoss.GoGroggy().Forget();
                return;
            }
            
            SpawnSkillEffect2();
            
            await UniTask.WaitForSeconds(_stopTime, cancellationToken: cancellationToken);
            // After burrowing again, the next pair is chosen by distance from the boss's current
            // position, not from a random point.
            _oresterBoss.SetState(OresterBoss.OresterState.InTheGround);

            (firstPlayer, secondPlayer) = GetPlayer(transform.position);
        }
        _oresterBoss.SetState(OresterBoss.OresterState.InTheGround);
        StopSkill();
    }
    
    
    /// <summary>
    /// Keeps the two smallest distances in one pass, and a new closest player pushes the old
    /// closest down to second. For distances A=5, B=3, C=4 the steps are A first, then B first and
    /// A second, then C second, so it returns (B, C).
    /// </summary>
    private (Player, Player) GetPlayer(Vector2 pos)
    {
        var players = PlayerManager.Players;
        players = players.FindAll(player => !player.Player.IsDead && !player.Player.IsIgnore);
        if (players.Count == 0) return (null, null);
        
        // A lone player fills both slots, so the rounds still run, with the same player as both
        // targets.
        if (players.Count == 1) return (players[0].Player, players[0].Player);
        
        var distanceFirst = float.MaxValue;
        var distanceSecond = float.MaxValue;
        Player firstPlayer = null;
        Player secondPlayer = null;
        
        foreach (var player in players)
        {
            var distance = Vector2.Distance(player.transform.position, pos);
            
            if (distance < distanceFirst)
            {
                distanceSecond = distanceFirst;
                distanceFirst = distance;
                secondPlayer = firstPlayer;
                firstPlayer = player.Player;
                
                continue;
            }
            
            if(distance < distanceSecond)
            {
                distanceSecond = distance;
                secondPlayer = player.Player;
            }
        }
        
        return (firstPlayer, secondPlayer);
    }

    /// <summary>
    /// Mirror ClientRpc: the server calls it and it plays on every client.
    /// </summary>
    [ClientRpc]
    private void SpawnSkillEffect1()
    {
        _digUpEffect.Play();
    }

    [ClientRpc]
    private void SpawnSkillEffect2()
    {
        _digEffect.Play();
    }
    [ClientRpc]
    private void RpcShakeCamera()
    {
        ShakeCamera.Instance.GoShake(2f, 0.5f);
    }
}
