/*
 * Runs a boss that speeds up with each skill it finishes until it falls groggy. OnSkillEnd counts
 * finished skills. SetStatByAttackCount turns that count into attack and move speed modifiers, the
 * animator speed and the sweat particles. When the count reaches _groggyAttackCount and the boss
 * is not awakened, it goes groggy and the count resets. CheckSkillCondition caps jumps per groggy
 * cycle and holds back the strong punches until a run of plain punches is done. On the server
 * death event, BoxerDeadMoveProgress launches the boss sideways.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using ZLinq;

public class Boxer : BossBase
{
    [SerializeField] private int _groggyAttackCount = 20;
    [SerializeField] private float _maxAttackSpeedMultiplier = 2f;
    [SerializeField] private float _maxMoveSpeedMultiplier = 2f;
    [SerializeField] private ParticleSystem _sweatEffect;
    [SerializeField] private ParticleSystem _sweatEffect2;
    [SerializeField] private ParticleSystem _sweatEffect3;
    [SerializeField] private ParticleSystem _sweatEffect4;
    [SerializeField] private ParticleSystem _sweatEffect5;

    [SerializeField] private int _maxJumpCount = 2;
    [SerializeField] private int _maxPunchCount = 3;
    private int _jumpCount;
    private int _punchCount;

    private static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");

    private int _attackCount = 0;
    /// <summary>
    /// Both read _attackCount. OnSkillEnd zeroes it at the threshold when not awakened, and
    /// AttackCountReset zeroes it outright.
    /// </summary>
    public bool IsFastFxxkBoi => _attackCount >= _groggyAttackCount;
    public bool GoAndCharge => _attackCount == 0;

    private BoxerDeadMoveProgress _boxerDeadMoveProgress;
    private int pangCount = 0;

    protected override void ResetBoss()
    {
        base.ResetBoss();

        _attackCount = 0;
        pangCount = 0;
        BossAnimator.SetFloat(AttackSpeedHash, 1f);
        // This resolves the child reference before EndDeadMove uses it, so a reset stops any death
        // launch and turns the sweat off.
        CheckDeadMove();

        _boxerDeadMoveProgress.EndDeadMove();
        ClientSweatEffect(0f);
    }

    private void CheckDeadMove()
    {
        if (_boxerDeadMoveProgress == null)
        {
            _boxerDeadMoveProgress = GetComponentInChildren<BoxerDeadMoveProgress>();
        }
    }

    protected override void Awake()
    {
        base.Awake();
        CheckDeadMove();

        CurrentEntity.OnServerDeadEvent += attackEvent =>
        {
            var direction = attackEvent.direction.normalized;
            // Scales the vector so that |x| is 2, then clamps y so the launch stays mostly
            // sideways. Example: (0.6, 0.8) becomes (2, 2.67), which clamps to (2, 1). A purely
            // vertical direction has x = 0 and is left unscaled.
            if (direction.x != 0f) direction *= (2 / Mathf.Abs(direction.x));
            direction.y = Mathf.Clamp(direction.y, -1, 1);
            _boxerDeadMoveProgress.StartDeadMove(direction);

            var watch = direction;
            // Mirroring x turns the boss to face against the horizontal launch. The zero sweat RPC
            // then stops the sweat on clients.
            watch.x *= -1;
            BossWatch.SetWatchDir(watch, 0, Ease.Linear);
            RpcSweatEffect(0f);
        };
    }

    public void AttackCountReset()
    {
        _attackCount = 0;
        BossAnimator.SetFloat(AttackSpeedHash, 1f);
        // Only modifiers whose source is this boss are removed, so other modifiers on these stats
        // stay.
        CurrentEntity.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
        CurrentEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
    }

    public void AddAttackCount(int count)
    {
        _attackCount += count;
        // Unlike OnSkillEnd, this never triggers groggy, even past the threshold.
        SetStatByAttackCount();
    }

    public async override UniTask GoGroggy()
    {
        OnGroggy();

        // Each groggy restarts the jump allowance checked in CheckSkillCondition.
        _jumpCount = 0;

        RpcPlayGroggySound();

        await GroggyWait(GroggyTime);

        //Ïä§ÌÑ¥ ÌíÄÎ¶¨Î©¥ ÌÉÄÍ≤üÏùÑ Ìñ•ÌïòÎèÑÎ°ù
        var dir = (SearchTarget.TargetEntity.CenterPos - CurrentEntity.CenterPos).normalized;
        BossWatch.SetWatchDir(dir, 0, Ease.Linear);

        OnGroggyEnd();
        // If GroggyCancellationTokenSource is cancelled during this second, the await throws. The
        // Groggy state then stays and the attack loop is not restarted here.
        await UniTask.WaitForSeconds(1, cancellationToken: GroggyCancellationTokenSource.Token);

        MonsterStateController.RemoveStateCondition(MonsterState.Groggy);

        AttackLoopStart();
        WhenMove();
    }

    protected override void OnGroggyEnd()
    {
        RpcRemoveGroggyEffect();

        BossAnimator.SetBool(GroggyHash, false);

        // The damage modifier and HP floor are server state, so clients only clear the effect and
        // the animator flag.
        if (NetworkServer.active)
        {
            CurrentEntity.RealDamageModifier = null;
            GroggyHpFloorReset();
        }
    }

    private void Update()
    {
        // Only the first three sweat systems mirror with the facing.
        if (BossWatch.IsWatchingLeft)
        {
            _sweatEffect.transform.localScale = new Vector3(1f, 1f, 1);
            _sweatEffect2.transform.localScale = new Vector3(1f, 1f, 1);
            _sweatEffect3.transform.localScale = new Vector3(1f, 1f, 1);
        }
        else
        {
            _sweatEffect.transform.localScale = new Vector3(-1f, 1f, 1);
            _sweatEffect2.transform.localScale = new Vector3(-1f, 1f, 1);
            _sweatEffect3.transform.localScale = new Vector3(-1f, 1f, 1);
        }
    }

    protected override bool CheckDistance(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange)
    {
        // Range is measured from CalculateCenter, which rage resets to the entity centre.
        // ignoreTargetRange accepts any distance.
        if (Vector2.Distance(CalculateCenter.position, target.CenterPos) > skillHolder.SkillRange && !ignoreTargetRange)
        {
            return false;
        }

        return true;
    }

    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target,
        bool ignoreTargetRange = false)
    {
        var result = base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);

        // These checks run after base, so they can only turn a true result false. Example with
        // _maxPunchCount 3: three plain punches are allowed and a fourth is blocked. Only then do
        // strong or rocket punches become allowed, and finishing one resets the count.
        if (skillHolder is BossSkill_BoxerJump && _jumpCount >= _maxJumpCount)
        {
            return false;
        }

        if (skillHolder is BossSkill_RotatePunch && skillHolder is not BossSkill_StrongRotatePunch
                                                 && skillHolder is not BossSkill_RocketPunch &&
                                                 _punchCount >= _maxPunchCount)
        {
            return false;
        }

        if (skillHolder is BossSkill_StrongRotatePunch || skillHolder is BossSkill_RocketPunch)
        {
            if (_punchCount < _maxPunchCount)
            {
                return false;
            }
        }

        return result;
    }

    protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        base.OnSkillEnd(bossSkillHolder);

        if (bossSkillHolder is BossSkill_BoxerJump)
        {
            _jumpCount++;
        }

        if (bossSkillHolder is BossSkill_RotatePunch && bossSkillHolder is not (BossSkill_StrongRotatePunch or BossSkill_RocketPunch))
        {
            _punchCount++;
        }
        if(bossSkillHolder is BossSkill_StrongRotatePunch or BossSkill_RocketPunch)
        {
            _punchCount = 0;
        }

        // Every finished skill adds to the count except the skill with this id. That one counts
        // only once the count is already above the threshold.
        if (bossSkillHolder.Data.Id != "BossSkill_RockeyChaseTarget_125" || _attackCount > _groggyAttackCount)
        {
            _attackCount++;

            //ÌíÄÌîº Í∑∏Î°úÌÇ§ ÍπåÍ∏∞
            if (_attackCount >= _groggyAttackCount && !IsAwakened)
            {
                // Zeroing here lets SetStatByAttackCount below put both speed modifiers back to 1
                // and the sweat to zero.
                GoGoGroggy();
                _attackCount = 0;
            }

            SetStatByAttackCount();
        }
    }

    private void SetStatByAttackCount()
    {
        // This is the fraction of the way to groggy, or 2 when awakened. Example with threshold 20
        // and both maxima 2: a count of 10 gives 0.5, so attack and move speed get x1.5. Awakened
        // gives x3 for both.
        var mulOnMaxCount = (float)_attackCount / _groggyAttackCount;

        if (IsAwakened)
        {
            mulOnMaxCount = 2;
        }

        CurrentEntity.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
        var addedMultiplier = 1 + (_maxAttackSpeedMultiplier - 1) * mulOnMaxCount;

        // From one count below the threshold, the attack bonus drops to 1 while move speed keeps
        // its own. At 19 of 20, move speed is x1.95.
        if (_groggyAttackCount - 1 <= _attackCount && !IsAwakened)
        {
            addedMultiplier = 1;
        }

        CurrentEntity.Stat.AttackSpeed.AddStatModifier(
            new StatModifierMultiplicative(this, addedMultiplier, StatOrderType.BaseMultiplicative));

        CurrentEntity.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
        var moveMultiplier = 1 + (_maxMoveSpeedMultiplier - 1) * mulOnMaxCount;
        // A dead boss sends zero to the sweat effect.
        if (CurrentEntity.IsDead)
        {
            mulOnMaxCount = 0;
        }

        if (!IsAwakened)
        {
            RpcSweatEffect(mulOnMaxCount);
        }

        CurrentEntity.Stat.MoveSpeed.AddStatModifier(
            new StatModifierMultiplicative(this, moveMultiplier, StatOrderType.BaseMultiplicative));

        // The animator speed follows the final AttackSpeed value, so other modifiers on that stat
        // also change animation speed.
        BossAnimator.SetFloat(AttackSpeedHash, CurrentEntity.Stat.AttackSpeed.Value);
    }


    public override void OnCreateEffect()
    {
        // This runs only on the server. It plays particles on the first skill with the given id,
        // and skips them if that skill is not a BossSkill_RotatePunch.
        if (!NetworkServer.active)
        {
            return;
        }
        (BossSkills.AsValueEnumerable().FirstOrDefault(x => x.Data.Id == "BossSkill_MeleePunch_98") as BossSkill_RotatePunch)?.RpcPangParticlePlay();


        // The counter alternates the sound. The first call sends 1, so odd counts play
        // Rockey_YungYung and even counts play Rockey_PangPang.
        pangCount++;

        RpcPlayPangSound(pangCount);
    }


    [ClientRpc]
    private void RpcSweatEffect(float multiplier)
    {
        ClientSweatEffect(multiplier);
    }

    private void ClientSweatEffect(float multiplier)
    {
        ParticleSystem.EmissionModule emission = _sweatEffect.emission;
        // Example: a multiplier of 0.5 gives the first two a rate of 3.5 and enables the third,
        // while the fourth and fifth need 0.6. While awakened, SetStatByAttackCount sends no
        // update.
        emission.rateOverTime = 7 * multiplier;

        ParticleSystem.EmissionModule emission2 = _sweatEffect2.emission;
        emission2.rateOverTime = 7 * multiplier;

        ParticleSystem.EmissionModule emission3 = _sweatEffect3.emission;
        emission3.enabled = multiplier >= 0.4f;

        ParticleSystem.EmissionModule emission4 = _sweatEffect4.emission;
        emission4.enabled = multiplier >= 0.6f;

        ParticleSystem.EmissionModule emission5 = _sweatEffect5.emission;
        emission5.enabled = multiplier >= 0.6f;
    }

    [ClientRpc]
    private void RpcPlayPangSound(int pangCount)
    {
        SoundEnum soundEnum  = (pangCount % 2 == 0) ? SoundEnum.Rockey_PangPang : SoundEnum.Rockey_YungYung;
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = soundEnum,
            AudioType = AudioType.SFX,
            Volume = 1.0f,
            MinDistance = 8f,
            MaxDistance = 16f,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = false
        });
    }

    [ClientRpc]
    private void RpcPlayGroggySound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_Groggy,
            AudioType = AudioType.SFX,
            Volume = 1.5f,
            MinDistance = 10f,
            MaxDistance = 20f,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = false
        });

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_GroggyBell,
            AudioType = AudioType.Ambient,
            Volume = 0.8f,
            MinDistance = 30f,
            MaxDistance = 30f,
            IsRandomPitch = false
        });

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_GroggyCrowds,
            AudioType = AudioType.Ambient,
            Volume = 0.8f,
            MinDistance = 30f,
            MaxDistance = 30f,
            IsRandomPitch = false
        });
    }
}
