/*
 * Extends the mole dig-up skill with a rolling-rock attack. Each cast sets the attack animation
 * speed, awaits CheckRock and aims from the boss center at the current target. It then either
 * spawns a pooled rock, plays the rock-slash animation and arcs a visual rock, or just plays the
 * plain surfacing animation. When SetSkillLength is called, WaitOnAttack waits the attack time and
 * then initializes and launches the held rock. StopSkill returns a rock that has not been launched
 * to the pool.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class BossSkill_RollRock : BossSkill_MoleDigUp
{
    [SerializeField] private RollRock _rollRockPrefab;

    /// <summary>
    /// Percent compared with Random.Range(0, 100): at 50, a draw of 37.2 rolls a rock and 62.8 does
    /// not.
    /// </summary>
    [SerializeField, Range(0f, 100f)] private float _rollRockChance = 50;

    private RollRock _rollRock;
    [SerializeField] private Transform _rockTransform;
    [SerializeField] GameObject _virtualRock;

    /// <summary>
    /// Forces the rock branch on the next cast and is cleared once that branch runs.
    /// </summary>
    public bool ChanceBuff = false;

    /// <summary>
    /// Scales both the attack animation speed and how far along Direction the visual rock lands.
    /// </summary>
    private const float AttackSpeedMultiplier = 1.5f;

    protected static readonly int RockSlashUpHash = Animator.StringToHash("RockSlashUp");
    protected static readonly int JustUpHash = Animator.StringToHash("JustUp");

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        Mole.SetAttackAnimationSpeed(AttackSpeedMultiplier);
        await CheckRock();
        Direction = (BossBase.SearchTarget.TargetEntity.transform.position - BossBase.CurrentEntity.Center.position).normalized;
        var isRollingRock = UnityEngine.Random.Range(0f, 100f) < _rollRockChance || ChanceBuff;

        // Receives true only for the plain surfacing branch.
        Mole.SetAttackCount(!isRollingRock);
        if (isRollingRock)
        {
            ChanceBuff = false;
            BossWatch.SetWatchDir(Direction);
            _rollRock = NetworkPoolManager.Get(_rollRockPrefab, BossBase.CurrentEntity.CenterPos + Direction, Quaternion.identity);
            // Unsigned angle from straight down, 0–180: a direction of (1, 0) gives 90 and
            // straight up gives 180.
            float angle = Vector2.Angle(Vector2.down, new Vector2(Direction.x, Direction.y));
            _rollRock.ReadyAsync(Direction).Forget();
            await UniTask.Delay(500, cancellationToken: cancellationToken);
            // The animation waits until the spawned rock reports it is connected, after a fixed
            // 500 ms delay.
            await UniTask.WaitUntil(() => _rollRock.IsConnected, cancellationToken: cancellationToken);
            BossAnimator.SetFloat(AttackAngleHash, angle);
            BossAnimator.SetTrigger(RockSlashUpHash);
            OnMoveToHole();
            // 11/30 s, about 0.367 s, passes before the visual rock appears.
            await UniTask.WaitForSeconds(11f / 30f, cancellationToken: cancellationToken);
	        
	        _virtualRock.SetActive(true);
            _virtualRock.transform.position = _rockTransform.position;
            float time = 0.6213333f;
            // One jump with power 2, from _rockTransform to 1.5 units along Direction from the
            // center, after which the rock is hidden.
            _virtualRock.transform.DOJump(BossBase.CurrentEntity.CenterPos  + Direction * AttackSpeedMultiplier, 2, 1, time)
	            .SetEase(Ease.Linear).OnComplete(() =>
		            {
			            _virtualRock.SetActive(false);
		            });
		}
        else
        {
            BossAnimator.SetTrigger(JustUpHash);
            OnMoveToHole();
        }
       
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        Mole = bossBase as Mole;
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }

    public override void StopSkill()
    {
        base.StopSkill();

        // A rock is still referenced here only if WaitOnAttack has not launched it, because
        // WaitOnAttack clears the reference after Go.
        if (_rollRock != null)
        {
            NetworkPoolManager.Release(_rollRock);
            _rollRock = null;
        }
        Debug.Log("BossSkill_RollRock: Skill stopped and RollRock released.");
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        // Uses the skill's token, so a stopped skill cancels this wait and no launch happens.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        _rollRock.RpcInit(GetAttackEvent().Build());
        _rollRock.Go();
        _rollRock = null;
    }

    public override bool Weaved() => true;
}
