/*
 * Runs a networked boss that hides while invincible, fires spike attacks, and becomes groggy when
 * struck by its own tooth item. Skill choice is gated by shared state: spike and non-spike skills
 * take turns, and normal skills are counted until a cap lets only mad skills through. The server
 * spawns and throws the tooth item, and damage from that item calls GoGoGroggy. GoGroggy runs a
 * timed sequence of bite return, groggy wait, watch swings and re-hiding, then OnGroggyEnd
 * restarts the attack loop. Spike helpers pull pooled spikes on the server, and the ClientRpc
 * methods sync the collider state and sounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan;
using CyvaVan.Data;
using CyvaVan.GameLog;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

public class RafflesiaBoss : BossBase
{
    protected static readonly int IsHideHash = Animator.StringToHash("IsHide");
    protected static readonly int IsHalfHideHash = Animator.StringToHash("IsHalfHide");
    protected static readonly int HavingGoldHash = Animator.StringToHash("HavingGold");

    private LazyResource<Spike> _spikePrefab = new("Network/BOSS/Spike");

    [SerializeField] private Collider2D _bodyCollider;
    [SerializeField] private float _floorAngle = 45f;
    [SerializeField] private float _waveDistanceThreshold = 0.3f;
    private CircleCircleHolder _circleCircleHolder;

    [SerializeField] private float _spikeDelayTime = 0.5f;

    [SerializeField] private float _bigSpikeDelayTime = 1f;
    [SerializeField] private float _bigSpikeSize = 1f;

    public float BigSpikeDelayTime => _bigSpikeDelayTime;
    /// <summary>
    /// Absolute cosine of the floor angle; with the default 45° this is about 0.707. Every spike
    /// shot passes it as the spike's yRatio.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    #region Naedan

    public static readonly string GroggyItemId = "Item_RafflesiaTooth";

    private Item _naedanItem;

    [SerializeField] private List<Transform> _toothSpawnPositions = new();

    /// <summary>
    /// Null when BossWatch is null or of another type, which is why every use goes through ?. .
    /// </summary>
    private RafflesiaWatch RafflesiaWatch => BossWatch as RafflesiaWatch;

    #endregion

    #region Self-Protection

    [Header("Self Protection")] [SerializeField]
    private float _selfProtectRange = 3f;

    [SerializeField] private int _selfProtectCount = 8;
    [SerializeField] private float _selfProtectYRatio = 1f;

    #endregion

    #region Head Movement

    [Header("HeadMovement")] [SerializeField]
    private Transform _headTransform;

    [SerializeField] private Transform _headShadowTransform;

    [SerializeField] private BossSkill_SpreadSeed _spreadSeedSkill;

    #endregion

    #region Skills

    [Header("스킬들")] [SerializeField] private List<BossSkillHolder> _normalSkills = new();
    [SerializeField] private List<BossSkillHolder> _madSkills = new();
    [SerializeField] private List<BossSkillHolder> _spikeSkills = new();

    /// <summary>
    /// While true, CheckSkillCondition rejects every non-spike skill, so the next skill outside the
    /// awakened branch must be a spike skill.
    /// </summary>
    private bool _canSpikeAttack = true;

    [Header("스킬 사용 제한")] [SerializeField] private int _maxNormalSkillCount = 3;
    private int _normalSkillCounter;

    /// <summary>
    /// Spike and non-spike skills alternate: a spike skill ending sets _canSpikeAttack to false,
    /// and any other skill ending sets it back to true. A normal skill adds one to the counter and
    /// a mad skill clears it; a skill in neither list leaves the counter alone.
    /// </summary>
    protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        base.OnSkillEnd(bossSkillHolder);

        if (_normalSkills.Contains(bossSkillHolder))
        {
            _normalSkillCounter++;
        }
        else if (_madSkills.Contains(bossSkillHolder))
        {
            _normalSkillCounter = 0;
        }

        if (_spikeSkills.Contains(bossSkillHolder))
        {
            _canSpikeAttack = false;
        }
        else
        {
            _canSpikeAttack = true;
        }
    }

    /// <summary>
    /// The awakened check comes first, so while awakened only awaken-only skills pass, and both the
    /// alternation and the counter are skipped. Example with a cap of 3: after three normal skills
    /// the counter is 3 and only mad skills pass; a mad skill then resets it to 0.
    /// </summary>
    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        var isMadSkill = _madSkills.Contains(skillHolder);

        if (IsAwakened)
            return skillHolder.isAwakenOnlySkill && base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);

        if (_spikeSkills.Contains(skillHolder))
            return _canSpikeAttack && base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);

        // A non-spike skill waits while a spike turn is pending.
        if (_canSpikeAttack)
            return false;

        if (_normalSkillCounter >= _maxNormalSkillCount)
        {
            if (!isMadSkill)
                return false;
        }
        else if (isMadSkill)
        {
            return false;
        }

        return base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);
    }

    #endregion

    public float CircleRadius => _circleCircleHolder.CircleRadius;
    private float BigCircleRadius => _circleCircleHolder.CircleRadius * 2f;

    public Item NaedanItem => _naedanItem;

    public Transform HeadTransform => _headTransform;

    private BossSkill_Bite _bossSkillBite;

    private void Update()
    {
        if (_headTransform == null || _headShadowTransform == null)
            return;

        // Copies the head's local position to its shadow every frame, so the shadow follows head
        // movement.
        _headShadowTransform.localPosition = _headTransform.localPosition;
    }

    protected override void Awake()
    {
        base.Awake();
        // Awake needs a bite skill in BossSkills; without one, First throws.
        _bossSkillBite = BossSkills.First(s => s is BossSkill_Bite) as BossSkill_Bite ??
                         throw new Exception("BossSkill_Bite not found in BossSkills");
        // Points _bossSkillBite at the bite holder used most recently, which GoGroggy later
        // awaits.
        OnUseSkillEvent += bossSkillHolder =>
        {
            if (bossSkillHolder is BossSkill_Bite)
            {
                _bossSkillBite = bossSkillHolder as BossSkill_Bite ??
                                 throw new Exception("BossSkill_Bite not found in BossSkills");
            }
        };
        
        
        CurrentEntity.OnLivingEntityInitialized += HandleLivingEntityInitialized;
        CurrentEntity.OnTakeDamageByItemEvent += OnTakeDamageByItem;
        _circleCircleHolder = GetComponentInChildren<CircleCircleHolder>();
    }

    /// <summary>
    /// Only the groggy tooth item matters here: the item is broken with a 1-damage event from the
    /// same attacker before groggy is triggered.
    /// </summary>
    private void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
    {
        if (item.Data.Id == GroggyItemId)
        {
            var breakHandle = item.GetComponent<BreakHandle>();
            breakHandle.OnBreak(new AttackEvent(attackEvent.attacker, 1f, Vector2.zero, Vector2.zero, 0f));
            GoGoGroggy();
        }
    }

    /// <summary>
    /// Server-only start state: hidden, invincible, holding gold, with the body collider turned off
    /// on every client.
    /// </summary>
    private void HandleLivingEntityInitialized()
    {
        if (!NetworkServer.active)
            return;

        CurrentEntity.IsInvincible = true;
        CurrentEntity.IsHide.Active(this);
        BossAnimator.SetBool(IsHideHash, true);
        BossAnimator.SetBool(IsHalfHideHash, false);
        BossAnimator.SetBool(HavingGoldHash, true);
        RpcBodyColliderActive(false);
    }

    /// <summary>
    /// Passing true hides the boss and makes it invincible. Passing false shows the half-hidden
    /// pose and leaves it damageable.
    /// </summary>
    public void IsHideActive(bool isActive)
    {
        if (!NetworkServer.active)
            return;

        BossAnimator.SetBool(IsHalfHideHash, !isActive);
        CurrentEntity.IsInvincible = isActive;
        if (isActive)
        {
            CurrentEntity.IsHide.Active(this);
        }
        else
        {
            CurrentEntity.IsHide.DeActive(this);
        }
    }

    public void ActivateClosestSeed(Vector3 position)
    {
        _spreadSeedSkill.ActivateClosestSeed(position);
    }

    public void ActivateAllSeed()
    {
        _spreadSeedSkill.ActivateAllSeed();
    }

    public List<Vector2> GetCurrentFilledCirclePositions()
    {
        return _circleCircleHolder.GetCurrentFilledCirclePositions();
    }

    [ClientRpc]
    private void RpcBodyColliderActive(bool isActive)
    {
        // Only the host sets the IsHide animator bool, and it sets it opposite to the collider
        // state. Every client resets the head to the body's origin.
        if (NetworkServer.active)
            BossAnimator.SetBool(IsHideHash, !isActive);

        HeadTransform.localPosition = Vector3.zero;
        _bodyCollider.gameObject.SetActive(isActive);
    }

    protected override void OnGroggy()
    {
        // The old token is cancelled and a new one is linked to the destroy token, so GoGroggy's
        // awaits stop when this object is destroyed.
        CancelCancellationToken();
        GroggyCancellationTokenSource =
            CancellationTokenSource.CreateLinkedTokenSource(this.destroyCancellationToken);
        MonsterStateController.AddStateCondition(MonsterState.Groggy);
        // Exposes the body and turns on its collider so the boss can be hit while groggy.
        IsHideActive(false);
        RpcBodyColliderActive(true);
        if (NetworkServer.active)
        {
            InitGroggyDamageLimit();
        }

        RpcGroggyEffect();
        StopAllSkills();

        WhenNotMove();
        OnGroggyEvent?.Invoke();
    }

    /// <summary>
    /// Undoes the server-side groggy damage limits, then resumes attacking and movement.
    /// </summary>
    protected override void OnGroggyEnd()
    {
        if (NetworkServer.active)
        {
            CurrentEntity.RealDamageModifier = null;
            GroggyHpFloorReset();
        }

        MonsterStateController.RemoveStateCondition(MonsterState.Groggy);
        AttackLoopStart();
        WhenMove();
    }

    /// <summary>
    /// After the groggy wait, the watch swings up and down across 0.25 + 4 × 0.4 = 1.85 seconds,
    /// and the boss re-hides before the last swing. If the token is cancelled, the awaited waits
    /// throw OperationCanceledException and OnGroggyEnd is not reached.
    /// </summary>
    public override async UniTask GoGroggy()
    {
        OnGroggy();
        await _bossSkillBite.StartGroggyReturn(GroggyCancellationTokenSource);

        RafflesiaWatch?.RpcResetWatch();

        BossAnimator.SetBool(GroggyHash, true);
        BossAnimator.SetTrigger(GroggyTriggerHash);
        // The setter also sets HavingGold back to true.
        WaitForReleaseNaedanItem = false;
        await GroggyWait(GroggyTime);

        RpcRemoveGroggyEffect();
        BossAnimator.SetBool(GroggyHash, false);
        RpcPlaySpinSound();

        await UniTask.WaitForSeconds(0.25f, cancellationToken: GroggyCancellationTokenSource.Token);
        RafflesiaWatch?.SetWatchDir(new Vector3(0f, 1f, 0f));
        await UniTask.WaitForSeconds(0.4f, cancellationToken: GroggyCancellationTokenSource.Token);
        RafflesiaWatch?.SetWatchDir(new Vector3(0f, -1f, 0f));
        await UniTask.WaitForSeconds(0.4f, cancellationToken: GroggyCancellationTokenSource.Token);
        RafflesiaWatch?.SetWatchDir(new Vector3(0f, 1f, 0f));
        await UniTask.WaitForSeconds(0.4f, cancellationToken: GroggyCancellationTokenSource.Token);
        IsHideActive(true);
        RpcBodyColliderActive(false);
        RafflesiaWatch?.SetWatchDir(new Vector3(0f, -1f, 0f));
        await UniTask.WaitForSeconds(0.4f, cancellationToken: GroggyCancellationTokenSource.Token);

        OnGroggyEnd();
    }

    public void SpawnItem()
    {
        // Keeps at most one tooth in play; the reference is cleared when the item is removed or
        // when its LivingEntity dies.
        if (_naedanItem != null)
            return;

        var spawnTransform = GetToothSpawnTransform();

        _naedanItem =
            Database.Search<Data.Items.Item>(GroggyItemId).Spawn(spawnTransform.position);
        RpcPlayGroggyPopSound();
        _naedanItem.OnRemoveEvent += OnNaedanItemRemoved;

        // The throw direction is mirrored when the watch is flipped, and the tooth lands 3.5 units
        // along it.
        var jumpDir = spawnTransform.right;
        if (RafflesiaWatch?.IsFlip == true)
        {
            jumpDir = -jumpDir;
        }

        _naedanItem.ThrowToPoint(spawnTransform.position + jumpDir * 3.5f, 1.2f, 5f, true, 3f);
        BossAnimator.SetBool(HavingGoldHash, false);

        var livingEntity = _naedanItem.GetComponent<LivingEntity>();
        if (livingEntity != null)
        {
            livingEntity.OnServerDeadEvent += OnDie;
        }

        // Returns before the local function, which only runs as the death handler.
        return;

        // Captures livingEntity so the handler can unsubscribe itself after a single call.
        void OnDie(AttackEvent attackEvent)
        {
            _naedanItem = null;
            livingEntity.OnServerDeadEvent -= OnDie;
        }
    }

    public Transform GetToothSpawnTransform()
    {
        // First throws when none of the spawn transforms is active in the hierarchy; the sound
        // RPCs depend on this too.
        return _toothSpawnPositions.First(t => t.gameObject.activeInHierarchy);
    }

    private void OnNaedanItemRemoved(object sender, ItemEventArgs e)
    {
        // Gold is shown again only when the boss is not waiting for the item to be released.
        if (!WaitForReleaseNaedanItem)
        {
            BossAnimator.SetBool(HavingGoldHash, true);
        }

        _naedanItem = null;
    }

    public bool WaitForReleaseNaedanItem
    {
        get => _waitForReleaseNaedanItem;
        set
        {
            if (!value)
            {
                BossAnimator.SetBool(HavingGoldHash, true);
            }

            _waitForReleaseNaedanItem = value;
        }
    }

    private bool _waitForReleaseNaedanItem = false;

    #region Shot

    public void Shot(AttackEvent attackEvent, Vector2 position, float delayTime, float spikeAttackScale,
        float yRatio = 1f, bool isBigAttack = false, bool warn = true)
    {
        // Server only: the spike comes from the network pool, and the spike itself handles the
        // delay, warning and damage.
        if (!NetworkServer.active)
            return;

        var spike = NetworkPoolManager.Get(_spikePrefab.Value, position, Quaternion.identity);
        spike.Shot(attackEvent, delayTime, spikeAttackScale, yRatio, isBigAttack, warn);
    }

    /// <summary>
    /// Each spike deals half of the attack damage. For a full circle with count 8, i runs 0–7 in
    /// 45° steps, and the i == count pass is skipped so the spike at 360° does not repeat 0°. For a
    /// half circle, 240° spread from 150° with count 8 gives 30° steps, and i = 0..8 yields 9
    /// spikes including both ends. yRatio flattens the ring into an ellipse.
    /// </summary>
    public void CircleShot(float range, int count, float yRatio = 1f, float delayTime = 0.5f,
        bool isBigAttack = false, bool warn = true, bool isHalfCircle = false)
    {
        if (!NetworkServer.active)
            return;
        if (count <= 0)
            return;

        var circleCenter = (Vector2)transform.position;
        var attackEvent = new AttackEvent(CurrentEntity,
            CurrentEntity.Stat.AttackDamage.Value / 2f, DamageType.Boss, Vector2.zero,
            circleCenter);

        var angle = isHalfCircle ? 240f : 360f;
        var startAngle = isHalfCircle ? 150f : 0f;

        for (var i = 0; i <= count; i++)
        {
            if (i == count && !isHalfCircle)
                break;

            var currentAngle = (startAngle + angle / count * i) * Mathf.Deg2Rad;
            var targetPos = circleCenter + new Vector2(Mathf.Cos(currentAngle) * range,
                Mathf.Sin(currentAngle) * range * yRatio);
            // The scale is a diameter; a big attack uses BigCircleRadius × 2, which is four times
            // CircleRadius.
            var spikeScale = isBigAttack ? BigCircleRadius * 2f : CircleRadius * 2f;
            Shot(attackEvent, targetPos, delayTime, spikeScale, YRatio,
                isBigAttack, warn);
        }
    }

    public async UniTask SelfProtectCircleShot()
    {
        // Uses the default 0.5-second delay and the half-circle layout at the self-protection
        // range.
        CircleShot(_selfProtectRange, _selfProtectCount, _selfProtectYRatio, warn: true, isHalfCircle: true);
    }

    public void CreateBigShot(Vector2 targetPos)
    {
        // Deals full attack damage, unlike CircleShot's half. The event is built before the server
        // check, but only the server fires the spike.
        var attackEvent = new AttackEvent(CurrentEntity, CurrentEntity.Stat.AttackDamage.Value, DamageType.Boss,
            Vector2.zero, targetPos);

        if (!NetworkServer.active)
            return;

        Shot(attackEvent, targetPos, _bigSpikeDelayTime, _bigSpikeSize, YRatio, true);
    }

    #endregion

    [ClientRpc]
    private void RpcPlayGroggyPopSound()
    {
        // Plays the tooth pop sound at the active tooth spawn point.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rafflesia_ToothPop,
            Volume = 1f,
            MinDistance = 30f,
            MaxDistance = 30f,
            Position = GetToothSpawnTransform().position,
            IsRandomPitch = false
        });
    }

    [ClientRpc]
    protected override void RpcGroggyEffect()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Boss_Groggy,
            Volume = 1.5f,
            MinDistance = 10f,
            MaxDistance = 20f,
            Position = GetToothSpawnTransform().position,
            IsRandomPitch = false
        });
        base.RpcGroggyEffect();
    }

    [ClientRpc]
    private void RpcPlaySpinSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rafflesia_Spin,
            Volume = 1f,
            MinDistance = 1f,
            MaxDistance = 30f,
            Position = transform.position,
            IsRandomPitch = false
        });
    }
}
