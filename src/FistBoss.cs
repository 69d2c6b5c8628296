/*
 * Provides the skills and fist bosses of a two-fist boss fight, with a gun fist and a laser fist
 * whose own attack and target-finding loops are turned off so that outside callers can drive them.
 * BothHandSkillHolder picks targets by player x position or distance, and when it stops, it halts
 * every controllable skill still running on either fist. ControllableMrFist blocks lethal damage
 * on the server and turns its own groggy call into an event, so the groggy sequence runs only
 * through FistGoGroggy. The gun and laser fists hold a fixed armor modifier that is removed while
 * groggy and added back afterwards. ControllableSkillHolder starts a skill with a fresh
 * cancellation token, and ControllableGunShot moves inside the world bound and sweeps bullets
 * across the target.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class BothHandSkillHolder : BossSkillHolder
{
    /// <summary>
    /// Set in Init, which throws if the boss is any other type, so members called after Init can
    /// read it.
    /// </summary>
    protected BothHandManagerBoss BothHandManagerBoss = null!;

    /// <summary>
    /// Chosen again on each GoSkill. When true, GetLeftRightTarget takes the leftmost player as its
    /// main target and returns it first; when false, it takes the rightmost and returns it second.
    /// </summary>
    private bool TargetDirection;
    
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        BothHandManagerBoss = bossBase as BothHandManagerBoss ?? throw new InvalidOperationException("BothHandManagerBoss is null");
    }

    public override void GoSkill(Entity target)
    {
        base.GoSkill(target);

        // Random.value lies in [0, 1], so each direction comes up about half the time.
        TargetDirection = Random.value > 0.5f;
    }
    
    public override void StopSkill()
    {
        base.StopSkill();

        // These guards let StopSkill run before Init or without both fists, in which case no fist
        // skill is stopped.
        if (BothHandManagerBoss == null) return;
        if (BothHandManagerBoss.GunFist == null) return;
        if (BothHandManagerBoss.LaserFist == null) return;
        // StopThisSkill skips holders whose UsingSkill is false, so calling StopSkill on idle
        // fists does nothing to them.
        StopThisSkill(BothHandManagerBoss.GunFist.ControllableSlap);
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableSlap);
        
        StopThisSkill(BothHandManagerBoss.GunFist.ControllableSmash);
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableSmash);
        
        StopThisSkill(BothHandManagerBoss.GunFist.ControllableJap);
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableJap);

        StopThisSkill(BothHandManagerBoss.GunFist.ControllableGunShot);
        // Gun shot and laser shot are the only steps where the two fists stop different skill
        // types.
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableLaserShot);
        
        StopThisSkill(BothHandManagerBoss.GunFist.ControllableMuzzleOut);
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableMuzzleOut);
        
        StopThisSkill(BothHandManagerBoss.GunFist.ControllableCreateMuzzle);
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableCreateMuzzle);

        StopThisSkill(BothHandManagerBoss.GunFist.ControllableRage);
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableRage);
        
        StopThisSkill(BothHandManagerBoss.GunFist.ControllableRampage);
        StopThisSkill(BothHandManagerBoss.LaserFist.ControllableRampage);
    }

    /// <summary>
    /// Returns (left hand target, right hand target). Target must be set, because it seeds both
    /// searches.
    /// </summary>
    public (Entity, Entity) GetLeftRightTarget()
    {
        if (Target == null) throw new InvalidOperationException("Target is null");
        
        var players = PlayerManager.GetAvailablePlayers();
        var mainTarget = Target;
        // Keeps the player with the most extreme x. For example, with players at x = -2, 1 and 4,
        // Target at 1 and TargetDirection true, the main target becomes the player at -2.
        foreach (var player in players)
        {
            if (TargetDirection)
            {
                if (player.transform.position.x < mainTarget.transform.position.x)
                {
                    mainTarget = player;
                }
            }
            else
            {
                if (player.transform.position.x > mainTarget.transform.position.x)
                {
                    mainTarget = player;
                }
            }
        }
        
        // If no other player is available, the result stays Target, which can be the main target
        // itself, so both hands may get the same entity.
        var otherTarget = Target;
        // The other hand aims at the player nearest a point OtherHandDistance along the x axis
        // from the main target.
        var otherTargetPosition = mainTarget.transform.position + Vector3.right * TargetDirection.ToResult(false) * BothHandManagerBoss.OtherHandDistance;
        var distance = float.MaxValue;
        foreach (var player in players)
        {
            if (player == mainTarget) continue;
            // Vector2.Distance drops z, so only the x/y positions are compared.
            var dis = Vector2.Distance(player.transform.position, otherTargetPosition);
            if (dis < distance)
            {
                distance = dis;
                otherTarget = player;
            }
        }

        // Places the main target on the side it was chosen from: leftmost first when true,
        // rightmost second when false.
        return TargetDirection ? (mainTarget, otherTarget) : (otherTarget, mainTarget);
    }
    
    /// <summary>
    /// Because the comparison is strict, the first of several equally close players wins. An empty
    /// player list returns Target.
    /// </summary>
    public Entity GetClosestTarget(Vector3 position)
    {
        var players = PlayerManager.GetAvailablePlayers();
        var closestTarget = Target;
        var distance = float.MaxValue;
        foreach (var player in players)
        {
            var dis = Vector2.Distance(player.transform.position, position);
            if (dis < distance)
            {
                distance = dis;
                closestTarget = player;
            }
        }
        return closestTarget;
    }

    public Entity GetFarthestTarget(Vector3 position)
    {
        var players = PlayerManager.GetAvailablePlayers();
        var farthestTarget = Target;
        // Starts at float.MinValue so the first player always replaces Target. Target is returned
        // only when no player is available.
        var distance = float.MinValue;
        foreach (var player in players)
        {
            var dis = Vector2.Distance(player.transform.position, position);
            if (dis > distance)
            {
                distance = dis;
                farthestTarget = player;
            }
        }
        return farthestTarget;
    }
    
    /// <summary>
    /// Starts from Target and replaces it with any player further left. If Target is already the
    /// leftmost, it is returned.
    /// </summary>
    public Entity GetLeftestTarget()
    {
        var players = PlayerManager.GetAvailablePlayers();
        var leftmostTarget = Target;
        foreach (var player in players)
        {
            if (player.transform.position.x < leftmostTarget.transform.position.x)
            {
                leftmostTarget = player;
            }
        }
        return leftmostTarget;
    }
    public Entity GetRightestTarget()
    {
        var players = PlayerManager.GetAvailablePlayers();
        var rightmostTarget = Target;
        foreach (var player in players)
        {
            if (player.transform.position.x > rightmostTarget.transform.position.x)
            {
                rightmostTarget = player;
            }
        }
        return rightmostTarget;
    }
    
    /// <summary>
    /// Checks UsingSkill first so that StopSkill runs only on skills that are active.
    /// </summary>
    void StopThisSkill(ControllableSkillHolder controllableSkillHolder)
    {
        if (controllableSkillHolder.UsingSkill)
        {
            controllableSkillHolder.StopSkill();
        }
    }
}

public class ControllableMrFist : MrFistBoss
{
    public ControllableSmash ControllableSmash = null!;
    public ControllableSlap ControllableSlap = null!;
    public ControllableJap ControllableJap = null!;
    public ControllableMuzzleOut ControllableMuzzleOut = null!;
    public ControllableCreateMuzzle ControllableCreateMuzzle = null!;
    public ControllableRage ControllableRage = null!;
    
    public ControllableSmash2 ControllableSmash2 = null!;
    public ControllableSlap2 ControllableSlap2 = null!;
    
    public event Action<ControllableMrFist> OnFistGroggyEvent;

    protected override void Awake()
    {
        base.Awake();
        // Puts OnSecondTakeDamagePreProcessor in the entity's second damage preprocessing chain.
        CurrentEntity.SecondTakeDamagePreProcessor.AddPreProcessor(OnSecondTakeDamagePreProcessor, true);
    }

    /// <summary>
    /// Runs only on the server. If the damage would bring health to zero or below, the hit is
    /// marked unprocessable and only recorded as the last attack event. For example, 30 health and
    /// 30 damage gives 0 &lt;= 0, so the hit is blocked.
    /// </summary>
    void OnSecondTakeDamagePreProcessor(AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;
        if (CurrentEntity.Health - attackEvent.damage <= 0)
        {
            attackEvent.isProcessable = false;
            CurrentEntity.SetLastAttackEvent(attackEvent);
        }
    }

    protected override void AttackLoopStart()
    {
        // 사용 안함
    }
    
    protected override void StartFindTargetLoop()
    {
        // 사용 안함
    }

    /// <summary>
    /// Removes each handler before adding it, so repeated resets leave exactly one OnGroundedChange
    /// subscription per slap, smash or rage skill.
    /// </summary>
    protected override void ResetBoss()
    {
        base.ResetBoss();

        foreach (var skillHolder in BossSkills)
        {
            if (skillHolder is ControllableSlap controllableSlap)
            {
                controllableSlap.OnGroundedChange -= OnGroundedChange;
                controllableSlap.OnGroundedChange += OnGroundedChange;
            }

            if (skillHolder is ControllableSmash controllableSmash)
            {
                controllableSmash.OnGroundedChange -= OnGroundedChange;
                controllableSmash.OnGroundedChange += OnGroundedChange;
            }

            if (skillHolder is ControllableRage controllableRage)
            {
                controllableRage.OnGroundedChange -= OnGroundedChange;
                controllableRage.OnGroundedChange += OnGroundedChange;
            }
        }
    }

    /// <summary>
    /// Does not enter groggy itself. It raises OnFistGroggyEvent with this fist, and the groggy
    /// sequence runs only when FistGoGroggy is called.
    /// </summary>
    public override async UniTask GoGroggy()
    {
        OnFistGroggyEvent?.Invoke(this);
    }
    
    /// <summary>
    /// Skipped for dead fists. Otherwise it runs OnGroggy, waits groggyTime and then runs
    /// OnGroggyEnd, so the subclasses' armor removal and restore always happen as a pair.
    /// </summary>
    public virtual async UniTask FistGoGroggy(float groggyTime)
    {
        if (CurrentEntity.IsDead) return;
        OnGroggy();
        await GroggyWait(groggyTime);
        OnGroggyEnd();
    }
}

public class GunFistBoss : ControllableMrFist
{
    /// <summary>
    /// The same value is used at initialization and when groggy ends, so the armor is identical
    /// before and after groggy.
    /// </summary>
    private const float ArmorValue = 99.999f;

    public ControllableGunShot ControllableGunShot = null!;
    public ControllableRampage ControllableRampage = null!;
    
    public ControllableQuickBullet ControllableQuickBullet = null!;

    public event Action OnMuzzleOut;
    public event Action<FistState> OnStateChanged;

    public override void OnSpawned()
    {
        base.OnSpawned();
        // Removing the handler before adding it keeps re-spawns from stacking ApplyArmor
        // subscriptions.
        CurrentEntity.OnLivingEntityInitialized -= ApplyArmor;
        CurrentEntity.OnLivingEntityInitialized += ApplyArmor;
    }

    void ApplyArmor()
    {
        // Clearing this source's modifiers first means repeated initialization leaves a single
        // armor modifier instead of adding another each time.
        CurrentEntity.Stat.Armor.RemoveStatModifierFromSource(this);
        CurrentEntity.Stat.Armor.AddStatModifier(new StatModifierFix(this, ArmorValue, StatOrderType.AfterAdditive));
    }
    
    protected override void OnGroggy()
    {
        base.OnGroggy();
        // Armor from this source is gone for the whole groggy window.
        CurrentEntity.Stat.Armor.RemoveStatModifierFromSource(this);
    }

    protected override void OnGroggyEnd()
    {
        base.OnGroggyEnd();
        // Adds back the modifier that OnGroggy removed, with the same value and order type.
        CurrentEntity.Stat.Armor.AddStatModifier(new StatModifierFix(this, ArmorValue, StatOrderType.AfterAdditive));
    }

    public override void GoMuzzleOut()
    {
        base.GoMuzzleOut();
        // Raised after the base muzzle-out logic has run.
        OnMuzzleOut?.Invoke();
    }
    
    public override void SetCurState(FistState state)
    {
        base.SetCurState(state);
        // Listeners receive the state only after the base class has applied it.
        OnStateChanged?.Invoke(state);
    }

    public event Action<int> OnPhaseChanged;
    
    public override void SetPhase(int phase)
    {
        base.SetPhase(phase);
        // Listeners are notified after the base class has applied the phase.
        OnPhaseChanged?.Invoke(phase);
    }
}

/// <summary>
/// Uses the same armor handling as GunFistBoss but raises none of its muzzle, state or phase
/// events.
/// </summary>
public class LaserFistBoss : ControllableMrFist
{
    private const float ArmorValue = 99.999f;
    
    public ControllableLaserShot ControllableLaserShot = null!;
    public ControllableLaserRampage ControllableRampage = null!;
    
    public ControllableQuickLaser ControllableQuickLaser = null!;

    public override void OnSpawned()
    {
        base.OnSpawned();
        CurrentEntity.OnLivingEntityInitialized -= ApplyArmor;
        CurrentEntity.OnLivingEntityInitialized += ApplyArmor;
    }

    void ApplyArmor()
    {
        CurrentEntity.Stat.Armor.RemoveStatModifierFromSource(this);
        CurrentEntity.Stat.Armor.AddStatModifier(new StatModifierFix(this, ArmorValue, StatOrderType.AfterAdditive));
    }
    
    protected override void OnGroggy()
    {
        base.OnGroggy();
        CurrentEntity.Stat.Armor.RemoveStatModifierFromSource(this);
    }

    protected override void OnGroggyEnd()
    {
        base.OnGroggyEnd();
        CurrentEntity.Stat.Armor.AddStatModifier(new StatModifierFix(this, ArmorValue, StatOrderType.AfterAdditive));
    }
}

public class ControllableSkillHolder : BossSkillHolder
{
    /// <summary>
    /// Order matters here. The dead check comes first, then the boss records this skill, GoSkill
    /// sets the target and direction, and a new token source is created for this run before Skill
    /// is awaited with its token.
    /// </summary>
    public async UniTask UseFistSkill(Entity target)
    {
        if (BossBase.CurrentEntity.IsDead) return;

        BossBase.SetBeforeSkill(this);
        
        GoSkill(target);
        
        SkillCancellationTokenSource = new CancellationTokenSource();
        
        await Skill(SkillCancellationTokenSource.Token);
    }

    public virtual float SkillDuration => 0f;
    
    /// <summary>
    /// Direction falls back to Vector2.right when there is no target or the target sits exactly at
    /// the boss center, so skills always get a non-zero direction. Each call also subscribes
    /// SetSkillLength to both skill-length events.
    /// </summary>
    public override void GoSkill(Entity target)
    {
        UsingSkill = true;
        Target = target;
        Direction = Vector2.zero;
        if (Target != null)
        {
            Direction = (Target.transform.position - BossBase.CurrentEntity.Center.position).normalized;
        }
        if (Direction == Vector2.zero)
        {
            Direction = Vector2.right;
        }
        CurrentCoolTime = 0f;
        AttackedEntity.Clear();

        BossBase.OnSkillLengthChanged += SetSkillLength;
        BossBase.OnSkillLengthChangedArray += SetSkillLength;
    }

    /// <summary>
    /// Returns a point at the world bound's horizontal center, 3 units above its top edge.
    /// </summary>
    public Vector2 GetBossBodyPosition()
    {
        var bound = WorldBound.Collider2D.bounds;
        return new Vector2(bound.center.x, bound.max.y + 3);
    }
}

public class ControllableGunShot : ControllableSkillHolder
{
    static readonly int ShotHash = Animator.StringToHash("Shot");
    static readonly int TakbamHash = Animator.StringToHash("Takbam");
    static readonly int IdleHash = Animator.StringToHash("Idle");

    [SerializeField] int _bulletCount = 8;
    [SerializeField] float _attackTime = 2f;
    [SerializeField] float _height = 1.5f;
    [SerializeField] int _attackCount = 2;

    [SerializeField] float _boundDistance = 3f;
    MrFistWatch _mrFistWatch;
    MrFistBoss _mrFistBoss;

    /// <summary>
    /// The gun shot cannot be chosen while the fist is hot.
    /// </summary>
    public override bool IsAttackable => !_mrFistBoss.IsHot;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // The as casts give null if the watch or boss is another type, and Skill and IsAttackable
        // dereference both.
        _mrFistWatch = bossWatch as MrFistWatch;
        _mrFistBoss = bossBase as MrFistBoss;
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossMove.StopMove();
    }

    /// <summary>
    /// Takes the world bound vertex nearest the boss center and moves it _boundDistance toward the
    /// bound's center. For example, vertex (10, 0), center (0, 0) and distance 3 give (7, 0).
    /// </summary>
    public Vector2 GetAttackStartPos()
    {
        Vector2 point = WorldBound.FindClosestVertexPoint(BossBase.CurrentEntity.Center.position, 0);
        Vector2 direction = WorldBound.Center - point;
        point += direction.normalized * _boundDistance;
        return point;
    }

    bool IsAnyShotTransformActive()
    {
        return _mrFistBoss.ShotTransform != null;
    }

    public Entity GetFarthestTarget(Vector3 position)
    {
        var players = PlayerManager.GetAvailablePlayers();
        var farthestTarget = Target;
        var distance = float.MinValue;
        foreach (var player in players)
        {
            var dis = Vector2.Distance(player.transform.position, position);
            if (dis > distance)
            {
                distance = dis;
                farthestTarget = player;
            }
        }

        return farthestTarget;
    }

    /// <summary>
    /// Moving takes 0.2 s per unit of distance, the same rate Skill uses. For example, 15 units
    /// gives 3 s.
    /// </summary>
    public float GetMoveTime()
    {
        return Vector2.Distance(GetAttackStartPos(), BossBase.transform.position) * 0.2f;
    }
    
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(IdleHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Rock);
        var startPos = GetAttackStartPos();
        var moveTime = Vector2.Distance(startPos, BossBase.transform.position) * 0.2f;
        Direction = startPos - (Vector2)BossBase.transform.position;
        BossMove.MoveToTarget(startPos, moveTime, Ease.Linear);
        _mrFistWatch.SetWatchDir(Direction, moveTime / 2f, Ease.Linear);
        // The move tween has already been started with the unclamped time. The clamp only keeps
        // the waits below from going negative.
        moveTime = Mathf.Max(moveTime, 0.2f);
        BossAnimator.SetBool(BossMove.IsMove, true);
        
        // The three waits add up to moveTime whenever it is at least 0.2 s. For example, 3 s
        // becomes 0.1 + 2.8 + 0.1.
        await UniTask.WaitForSeconds(0.1f, cancellationToken: cancellationToken);
        if (moveTime - 0.2f > 0f)
            await UniTask.WaitForSeconds(moveTime - 0.2f, cancellationToken: cancellationToken);
        BossAnimator.SetBool(BossMove.IsMove, false);
        await UniTask.WaitForSeconds(0.1f, cancellationToken: cancellationToken);
        
        BossAnimator.SetTrigger(TakbamHash);
        _mrFistWatch.SetCurFistType(MrFistWatch.FistType.Scissors);
        // Flipped at the start of each repeat, so successive repeats sweep the watch in opposite
        // directions.
        bool front = false;

        for (int repeat = 0; repeat < _attackCount; repeat++)
        {
            front = !front;
            // Waits until the boss exposes a shot transform, since each bullet spawns from it.
            await UniTask.WaitUntil(IsAnyShotTransformActive, cancellationToken: cancellationToken);

            var targetPos = Target.Center.position;

            if (Target is Player player)
            {
                // Aims at where a player is predicted to be in 0.35 s, which matches the 0.35 s
                // turn to the sweep's starting angle.
                targetPos = player.GetFuturePosition(0.35f);
            }

            // Aims _height units below the target point, measured from this fist's transform.
            Direction = (targetPos - Vector3.up * _height - transform.position).normalized;

            var (min, max) = _mrFistWatch.GetMinMaxAngle(Direction);

            // First turns to one edge of the allowed angle range, then sweeps to the opposite edge
            // over _attackTime.
            _mrFistWatch.SetWatchDir(front ? min : max, 0.35f, Ease.Linear);
            await UniTask.WaitForSeconds(0.35f, cancellationToken: cancellationToken);
            _mrFistWatch.SetWatchDir(front ? max : min, _attackTime, Ease.Linear);

            float startTime = Time.time;
            int shotCount = 0;
            while (Time.time - startTime < _attackTime)
            {
                // A shot fires each time elapsed time passes the next interval mark, with the
                // first shot right away. With _attackTime 2 and _bulletCount 8, the interval is
                // 0.25 s, giving at most 8 shots per sweep.
                if (Time.time - startTime > _attackTime / _bulletCount * shotCount)
                {
                    var shotTransform = _mrFistBoss.ShotTransform;
                    shotCount++;
                    BossAnimator.SetTrigger(ShotHash);
                    NetworkSingleton<BulletManager>.Instance.CreateBullet(shotTransform.position,
                        shotTransform.position + shotTransform.up,
                        BulletType.PlayerShot, 20f, 6f,
                        GetAttackEvent(default).Build(), null, false, false);
                    //긴급 수정:AI가 Player만 타게팅하게 수정
                }

                // The first sweep moves progress from 0 toward 0.5. For example, 8 of 8 shots
                // gives 8 / 16.
                _mrFistBoss.SkillProgress = Mathf.Lerp(0, 1, shotCount / (_bulletCount * 2f));
                await UniTask.Yield(cancellationToken: cancellationToken);
            }

            startTime = Time.time;
            shotCount = 0;
            // The return sweep goes back to the starting edge, so each repeat fans the same range
            // twice.
            _mrFistWatch.SetWatchDir(front ? min : max, _attackTime, Ease.Linear);
            while (Time.time - startTime < _attackTime)
            {
                if (Time.time - startTime > _attackTime / _bulletCount * shotCount)
                {
                    var shotTransform = _mrFistBoss.ShotTransform;
                    shotCount++;
                    BossAnimator.SetTrigger(ShotHash);
                    NetworkSingleton<BulletManager>.Instance.CreateBullet(shotTransform.position,
                        shotTransform.position + shotTransform.up,
                        BulletType.PlayerShot, 20f, 6f,
                        GetAttackEvent(default).Build(), null, false, false);
                    //긴급 수정:AI가 Player만 타게팅하게 수정
                }

                // Adding _bulletCount shifts the second sweep into the 0.5 to 1 half, so each
                // repeat runs progress from 0 to 1.
                _mrFistBoss.SkillProgress = Mathf.Lerp(0, 1, (shotCount + _bulletCount) / (_bulletCount * 2f));
                await UniTask.Yield(cancellationToken: cancellationToken);
            }

            // After both sweeps, a dead target is replaced with the player farthest from the boss
            // before the next repeat.
            if (Target is LivingEntity livingEntity && livingEntity.IsDead)
            {
                Target = GetFarthestTarget(BossBase.transform.position);
            }
        }

        // Ends the skill through StopSkill, which also halts any boss movement.
        StopSkill();
    }
}
