/*
 * Runs the skull boss on the server: it counts finished skills until a middle-legend skill resets
 * the count, launches a dead move on death, and plays groggy and attack sounds through client
 * RPCs. The dead-move component is found at reset, so DeadMove does nothing before the first
 * reset.
 */
using Mirror;
using UnityEngine;
public class SkrrBoss : BossBase
{
    /// <summary>
    /// With the default 4, IsFastFxxkBoi turns true after four skills end in a row without a
    /// middle-legend skill.
    /// </summary>
    [SerializeField] private int _legendAttackCount = 4;
    [HideInInspector] public int AttackCount;
    public bool IsFastFxxkBoi => AttackCount >= _legendAttackCount;
    private BoxerDeadMoveProgress _boxerDeadMoveProgress;

    /// <summary>
    /// Rage opens once health falls below 65% of max; for example, 60 of 100 health gives 0.6.
    /// </summary>
    public override bool IsRageAble => CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value < .65f;

    protected override void Awake()
    {
        base.Awake();

        CurrentEntity.OnServerDeadEvent += attackEvent =>
        {
            DeadMove(attackEvent.direction);
        };

        OnUseSkillEvent += OnUseSkill;
    }

    public void DeadMove(Vector2 direction)
    {
        var dir = direction.normalized;
        // Scales the vector so that |x| becomes 2. For example, (0.6, 0.8) becomes (2, 2.67), and
        // the next line clamps y to 1. A purely vertical direction has x = 0 and is left
        // unscaled.
        if (dir.x != 0f) dir *= 2 / Mathf.Abs(dir.x);
        dir.y = Mathf.Clamp(dir.y, -1, 1);
        _boxerDeadMoveProgress?.StartDeadMove(dir);

        // The watch direction is the launch direction with x mirrored, so (2, 1) becomes (-2, 1).
        var left = dir;
        left.x *= -1;
        BossWatch.SetWatchDir(left);
    }

    protected override void OnGroggy()
    {
        base.OnGroggy();
        RpcPlayGroggySound();
    }

    [ClientRpc]
    void RpcPlayGroggySound()
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Skrr_Groggy,
            Volume = 1.5f,
            MinDistance = 10,
            MaxDistance = 20,
            Position = CalculateCenter.position,
            IsRandomPitch = false
        });
    }

    private void OnUseSkill(BossSkillHolder holder)
    {
        // Random.Range with ints excludes the upper bound, so it returns 0 or 1 and picks either
        // attack sound with even odds.
        RpcPlayDieSound(Random.Range(0, 2) % 2 == 0 ? SoundEnum.Skrr_Attack1 : SoundEnum.Skrr_Attack2);
    }

    [ClientRpc]
    private void RpcPlayDieSound(SoundEnum soundEnum)
    {
        // Plays the given sound at the boss centre on every client; the pitch is drawn here
        // between 1 and 1.4.
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = soundEnum,
            Volume = 0.8f,
            MinDistance = 10,
            MaxDistance = 20,
            Position = CalculateCenter.position,
            IsRandomPitch = false,
            Pitch =Random.Range(1,1.4f)
        });
    }

    private void CheckDeadMove()
    {
        // Caches the first BoxerDeadMoveProgress on this object or its children; if there is none,
        // the field stays null and DeadMove skips the move.
        if (_boxerDeadMoveProgress == null)
        {
            _boxerDeadMoveProgress = GetComponentInChildren<BoxerDeadMoveProgress>();
        }
    }

    protected override void ResetBoss()
    {
        base.ResetBoss();
        CheckDeadMove();
    }

    protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        base.OnSkillEnd(bossSkillHolder);
        // The count is raised first and then reset, so ending a middle-legend skill always leaves
        // it at zero.
        AttackCount++;
        if (bossSkillHolder is BossSkill_MiddleLegende)
        {
            AttackCount = 0;
        }
    }

    protected override void TriggerAwakening()
    {
        base.TriggerAwakening();
        // Set after the base call, so this zero replaces any value the base awakening assigns.
        SkillSpareTime = 0f;
    }

    protected override void UnlockBossAchievement()
    {
        base.UnlockBossAchievement();
        Steam.Achievements.ACH_Skullcrusher.Unlock();
    }
}
