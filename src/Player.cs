using System;
using System.Collections.Generic;
using System.Threading;
using ActionExtension;
using Cysharp.Threading.Tasks;

using Mirror;
using Data.Weapons;
using DG.Tweening;
using ExtraUtils;
using Items;
using ItemManagerUnsafe;
using CyvaVan.Data;
using CyvaVan.GameLog;
using CyvaVan.Util;
using LastingEffects;
using NetworkUtils.Processor;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Serialization;
using ZLinq;
using Data.PlayerStats;
using ItemEvents;
using NetworkSystem.PoolManagement;
#if UNITY_EDITOR
using UnityEditor;
#endif
using Random = UnityEngine.Random;
using SceneManager = UnityEngine.SceneManagement.SceneManager;

[DisallowMultipleComponent]
public class Player : LivingEntity, IExpTaker
{
    private static readonly LazyResource<ParticleSystem> DeadEffect = "Prefab/DeadEffect";

    [Header("Player Death")] [SerializeField]
    private Tombstone tombstonePrefab;

    private readonly LazyAddressable<GameObject> _shieldBreakEffect = new LazyAddressable<GameObject>("ShieldBreakEffect");
    private readonly LazyAddressable<GameObject> _shieldHitEffect = new LazyAddressable<GameObject>("ShieldHitEffect");
    private readonly LazyAddressable<GameObject> _luckyEffect = new LazyAddressable<GameObject>("LuckyEffect");
    private readonly LazyAddressable<GameObject> _luckyGoldEffect = new LazyAddressable<GameObject>("LuckyGoldEffect");


    [FormerlySerializedAs("RootCollider2D")] public Collider2D rootCollider2D;
    [field: SerializeField] public Transform NormalizedScaleTransform { get; private set; }

    [SyncVar]
    public Vector2 realMove;

    private readonly Dictionary<string, WeaponType> _lockedWeaponTypes = new();

    private CancellationTokenSource _globalVolumeCts;

    [FormerlySerializedAs("InitHealth")] public float initHealth;

    [SyncVar(hook = nameof(ExecuteFreezeMoveCounterCache))]
    private int _freezeMoveCounter;
    // The setter Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public int Network_freezeMoveCounter
    {
        get => _freezeMoveCounter;
        set { if (_freezeMoveCounter == value) return; var old = _freezeMoveCounter; _freezeMoveCounter = value; ExecuteFreezeMoveCounterCache(old, value); }
    }
    

    [FormerlySerializedAs("RespawnTime")] public float respawnTime = 15f;

    private int _freezeMoveCounterCache;

    public const float RootHeight = 0.3359642f;

    public HologramHandControllerController HologramHandControllerController { get; private set; }

    public bool IsEating => PlayerController.PlayerEat.IsEating;

    public bool IsAI => PlayerController.PlayerType == PlayerType.AI;

    [FormerlySerializedAs("ProductionAnimator")]
    public Animator productionAnimator;

    public WeaponType LockedWeaponType { get; private set; }

    public Item Item { get; private set; }
    
    private readonly float[] _armorStats = { 10f, 30f, 50f, 40f };

    public Traits.TraitHolder TraitHolder { get; private set; }
    public PlayerLevel PlayerLevel { get; private set; }
    public PlayerHpSlider PlayerHpSlider { get; private set; }
    public PlayerWriggle PlayerWriggle { get; private set; }
    public PlayerAttack Attack { get; private set; }
    public PlayerMove Move { get; private set; }
    public PlayerKick Kick { get; private set; }
    public PlayerConditionController State { get; private set; }
    public PlayerObjectController PlayerObjectController { get; private set; }
    public PlayerController PlayerController { get; private set; }
    public PlayerRoll PlayerRoll { get; private set; }
    public PlayerScaleController PlayerScaleController { get; private set; }
    public bool IsRolling => PlayerRoll.IsRolling;

    public PlayerStatStorage PlayerStat { get; private set; }

    public PlayerThrow PlayerThrow { get; private set; }

    public Transform PlayerFootTransform { get; private set; }

    public PastPositionCollector PastPositionCollector { get; private set; }

    public bool IsFreezeMove
    {
        get => _freezeMoveCounterCache > 0;
        set
        {
            if (!isServer) return;
            if (value)
                Network_freezeMoveCounter = _freezeMoveCounter + 1;
            else
                Network_freezeMoveCounter = _freezeMoveCounter - 1;
        }
    }

    public PlayerWatching Watching { get; private set; }

    public int Id => PlayerObjectController.PlayerId;

    public PlayerItemHolderController ItemHolderController { get; private set; }
    public WeaponHandler WeaponHandler { get; private set; }
    public WeaponEffectHandler WeaponEffectHandler { get; private set; }
    public Tombstone Tombstone { get; private set; }
    public PlayerReload PlayerReload { get; private set; }

    public Action<Tombstone> OnTombstoneInitialized;

    public bool IsKing => PlayerObjectController.PlayerId == 0;

    public bool IsIgnore
    {
        get
        {
            var isIgnore = TraitHolder.IsHaveTrait("Trait_Ghost");

            var isAllDead = isIgnore && PlayerManager.Players.TrueForAll(player => player.Player.IsDead);

            return isIgnore && !isAllDead;
        }
    }

    private void OnDrawGizmosSelected()
    {
    }

    protected override void Awake()
    {
        base.Awake();

        OnTombstoneInitialized += SetTombstone;
        PlayerFootTransform = GetComponentInChildren<PlayerFoot>().transform;
        PlayerThrow = GetComponent<PlayerThrow>();
        HologramHandControllerController = GetComponentInChildren<HologramHandControllerController>();
        Watching = GetComponent<PlayerWatching>();
        Move = GetComponent<PlayerMove>();
        Kick = GetComponent<PlayerKick>();
        Item = GetComponent<Item>();
        State = GetComponent<PlayerConditionController>();
        PlayerWriggle = GetComponent<PlayerWriggle>();
        Attack = GetComponent<PlayerAttack>();
        PlayerReload = GetComponent<PlayerReload>();
        PlayerLevel = GetComponent<PlayerLevel>();
        PlayerHpSlider = GetComponentInChildren<PlayerHpSlider>();
        PlayerObjectController = GetComponent<PlayerObjectController>();
        PlayerScaleController = GetComponent<PlayerScaleController>();
        ItemHolderController = GetComponent<PlayerItemHolderController>();
        PastPositionCollector = GetComponent<PastPositionCollector>();
        WeaponHandler = GetComponent<WeaponHandler>();
        WeaponEffectHandler = GetComponent<WeaponEffectHandler>();
        PlayerController = GetComponent<PlayerController>();
        PlayerRoll = GetComponent<PlayerRoll>();
        Kick = GetComponent<PlayerKick>();
        TraitHolder = GetComponent<Traits.TraitHolder>();
        PlayerStat = GetComponent<PlayerStatStorage>();
        
        Stat.MaxHealth.OnValueChanged += OnMaxHealthChanged;

        OnLuckyEvent += PlayLuckyEffect;

        AttackPreProcessor.AddPreProcessor(x =>
        {
            if (SceneLoader.IsNewPlayerCanJoin)
                return;

            if (x.damageType == DamageType.Execution)
                return;

            GameStatistic.AddScore(this, StatisticType.Damage, x.damage);
        });
        
        TakeDamagePreProcessor.AddPreProcessor(x =>
        {
            if (SceneLoader.IsNewPlayerCanJoin)
                return;

            GameStatistic.AddScore(this, StatisticType.TakenDamage, x.damage);
        });
    }

    protected override void Start()
    {
        base.Start();

        OnClientDamageTaken += OnClientDamaged;
        TakeDamagePreProcessor.AddPreProcessor(DamageEffect);
        
        if (isServer)
        {
            OnServerDamageTaken += OnServerDamageTracking;
        }
    }

    private void OnServerDamageTracking(AttackEvent attackEvent)
    {
        if (attackEvent.damage < Stat.MaxHealth.Value * 0.2f)
            return;
        
        StatisticCollector.Collect("playerDamage", new
        {
            playerId = PlayerObjectController.PlayerId,
            attackerId = attackEvent.attacker != null ? attackEvent.attacker.Data.Id : "unknown",
            damage = attackEvent.damage,
            damageType = attackEvent.damageType.ToString(),
            isCritical = attackEvent.isCritical
        });
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        TraitHolder.RemoveAllTraitLocal();
    }

    public event Action<Collider2D> OnTriggerEnter2DEvent;

    private void OnCollisionEnter2D(Collision2D other)
    {
        OnCollisionEnter2DEvent?.Invoke(other);
    }

    public event Action<Collision2D> OnCollisionEnter2DEvent;

    public event Action<Player, bool> OnPlayerInitialized;

    /// <summary>
    /// 로컬 플레이어가 시작될 때 호출됩니다. *OnStartLocalPlayer() Event 대신 사용
    /// </summary>
    public event Action OnStartLocalPlayerEvent;

    private void OnTriggerEnter2D(Collider2D other)
    {
        OnTriggerEnter2DEvent?.Invoke(other);
    }

    public void TakeExp(int exp)
    {
        PlayerLevel.AddExp(exp);
    }

    private void ExecuteFreezeMoveCounterCache(int oldValue, int newValue)
    {
        _freezeMoveCounterCache = newValue;
    }

    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        PlayerManager.SetLocalPlayer(PlayerObjectController);
        PlayerController.PlayerType = PlayerType.Local;
        OnStartLocalPlayerEvent?.Invoke();
    }

    [Command(requiresAuthority = false)]
    public void CmdLockWeapon(string senderId, WeaponType weaponType)
    {
        RpcLockWeapon(senderId, weaponType);
    }

    [ClientRpc]
    public void RpcLockWeapon(string senderId, WeaponType weaponType)
    {
        _lockedWeaponTypes[senderId] = weaponType;
        UpdateLockWeapon();
    }

    [Command(requiresAuthority = false)]
    public void CmdUnLockWeapon(string senderId)
    {
        RpcUnLockWeapon(senderId);
    }

    [ClientRpc]
    public void RpcUnLockWeapon(string senderId)
    {
        _lockedWeaponTypes.Remove(senderId);
        UpdateLockWeapon();
    }

    public void LocalLockWeapon(string senderId, WeaponType weaponType)
    {
        _lockedWeaponTypes[senderId] = weaponType;
        UpdateLockWeapon();
    }

    public void LocalUnLockWeapon(string senderId)
    {
        _lockedWeaponTypes.Remove(senderId);
        UpdateLockWeapon();
    }

    private void UpdateLockWeapon()
    {
        LockedWeaponType = WeaponType.None;

        foreach (var weaponType in _lockedWeaponTypes)
            LockedWeaponType |= weaponType.Value;

        if (ItemHolder is not { IsHoldingItem: true } itemHolder) return;

        if (itemHolder.HoldingItem is not { EventBehaviour: WeaponItemEvent weaponEvent }) return;

        var weapon = itemHolder.HoldingItem;
        
        var isLocked = LockedWeaponType.HasAnyFlag(weaponEvent.Weapon.Data.Type);

        if (isLocked)
            weaponEvent.TryWeaponLock(weapon, ItemHolder);
        else
            weaponEvent.UpdateWeapon(this, weapon);
        
        if (NetworkServer.active)
            return;
        
        if (!isLocked)
            return;
        
        var playerAnimation = PlayerController.PlayerAttack.playerAnimation;
        playerAnimation.ClientHoldTrigger();
        playerAnimation.ClientHoldAnimation(true);
    }

    private void OnMaxHealthChanged(float previousValue, float newValue)
    {
        if (!isServer)
            return;

        if (newValue <= 0)
            return;

        if (initHealth <= 0)
            return;

        if (newValue < initHealth)
        {
            Health = Mathf.Max(Stat.MaxHealth.Value * PlayerStat.HealRatioOnRevive.Value, Health);
            return;
        }

        var scaleAmount = Mathf.Min(1 + (newValue - initHealth) / initHealth * 0.1f, 3.3f);

        if (NetworkClient.ready)
        {
           PlayerScaleController.CmdSetPlayerScale(scaleAmount);
        }
    }

    private void SetTombstone(Tombstone tombstone)
    {
        Tombstone = tombstone;
    }

    public void SetRealMove(Vector3 move)
    {
        realMove = move;

        if (isServer) return;

        if (Time.time - _lastSentRealMove < 1f / NetworkManager.singleton.sendRate)
            return;

        _lastSentRealMove = Time.time;

        CmdSetRealMove(move);
    }

    [Command]
    private void CmdSetRealMove(Vector3 move)
    {
        realMove = move;
    }

    private float _lastSentRealMove;

    public override void OnStartClient()
    {
        IsInvincible = false;
        transform.eulerAngles = new Vector3(0, 0, transform.eulerAngles.z);
        base.OnStartClient();
        Stat.Refresh();
        LastingEffectHolder.Clear();
        Initialize().Forget();
    }

    private void OnClientDamaged(AttackEvent attackEvent)
    {
        ShowDamageText(attackEvent);
        var time = Mathf.Max(attackEvent.knockBackTime, 0.2f);
        
        // 데미지 팩터 추가
        if(isLocalPlayer)
        {
            var dmgFactor = attackEvent.damage / Stat.MaxHealth.Value * 0.8f;
            RumbbleManager.StartRumbble(0.4f, dmgFactor, time).Forget();
        }
    }

    public Vector2 GetFuturePositionCenter(float time)
    {
        return CenterPos + PastPositionCollector.GetFuture() * time;
    }

    public Vector2 GetFuturePosition(float time)
    {
        return (Vector2)transform.position + PastPositionCollector.GetFuture() * time;
    }

    private void DamageEffect(AttackEvent attackEvent)
    {
        if (!State.CanTakeDamage)
        {
            attackEvent.isProcessable = false;
            attackEvent.damage = 0;
        }

        if (Shield.ShieldAmount <= 0 || attackEvent == null || !(attackEvent.damage > 0) || !attackEvent.isProcessable) return;

        var hitPoint = attackEvent.position != Vector2.zero ? attackEvent.position : CenterPos;
        var hitDirection = attackEvent.direction;

        var slashEffect = PoolManager.Get(_shieldHitEffect.Value, hitPoint, Quaternion.identity);
        slashEffect.transform.right = hitDirection;
        slashEffect.transform.Rotate(-90, 0, -45);
        slashEffect.transform.localScale = Vector3.one * PlayerScaleController.PlayerScaleRatio;

        //방어막이 파괴될 때
        if (Shield.ShieldAmount - attackEvent.damage <= 0)
            PoolManager.Get(_shieldBreakEffect.Value, CenterPos, Quaternion.identity).transform.localScale =
                Vector3.one * PlayerScaleController.PlayerScaleRatio;
    }

    private void ShowDamageText(AttackEvent attackEvent)
    {
        if (!isLocalPlayer && attackEvent.attacker)
            if (!attackEvent.attacker.isLocalPlayer)
                return;

        if (attackEvent.ignoreText)
            return;

        var type = TextType.PlayerDamaged;

        var damageText = attackEvent.damage.ToIntString();

        if (!attackEvent.damageType.HasAnyFlag(DamageType.Ranged | DamageType.Melee))
        {
            if (attackEvent.attacker && attackEvent.attacker.isLocalPlayer && !attackEvent.target.isLocalPlayer)
            {
                type = TextType.EnemyDamaged;
            }
            else
            {
                if ((attackEvent.damageType & DamageType.NormalPoison) != 0)
                {
                    type = TextType.PoisonDamaged;
                    damageText = attackEvent.damage.ToIntString() ?? "";
                }

                else if (attackEvent.damageType.HasAnyFlag(DamageType.Toxic))
                {
                    type = TextType.ToxicDamaged;
                    damageText = attackEvent.damage.ToIntString() ?? "";
                }
                
                else if (attackEvent.damageType.HasAnyFlag(DamageType.NormalFlame))
                {
                    type = TextType.BurnDamaged;
                    damageText = attackEvent.damage.ToIntString() ?? "";
                }

                else if (attackEvent.damageType.HasAnyFlag(DamageType.BlueFlame))
                {
                    type = TextType.BlueBurnDamaged;
                    damageText = attackEvent.damage.ToIntString() ?? "";
                }

                else if (attackEvent.damageType.HasAnyFlag(DamageType.NormalLightning))
                {
                    type = TextType.LightningDamaged;
                    damageText = attackEvent.damage.ToIntString() ?? "";
                }

                else if (attackEvent.damageType.HasAnyFlag(DamageType.BlueLightning))
                {
                    type = TextType.BlueLightningDamaged;
                    damageText = attackEvent.damage.ToIntString() ?? "";
                }
            }
        }

        if (attackEvent.isCritical)
        {
            type = TextType.EnemyCritical;
            damageText = attackEvent.damage.ToIntString() ?? "";
        }

        var pos = transform.position + (Vector3)attackEvent.direction + (Vector3)Collider2D.offset;
        var randomPos = (Vector3)DisplayTextUtility.GetRandomPosition(.1f, .6f, 30);
        var preset = DisplayTextUtility.GetPreset(type);
        
        // log scale 이용해 동적으로 crit 표시
        var damageLog = Mathf.Log10(Mathf.Max(1f, attackEvent.damage));
        float dynamicSize;

        if (damageLog < 1f)
        {
            dynamicSize = Mathf.Lerp(28, 30, damageLog);
        }
        else if (damageLog < 2.602f)
        {
            var t = (damageLog - 1f) / (2.602f - 1f);
            dynamicSize = Mathf.Lerp(30, 50, t);
        }
        else
        {
            var t = (damageLog - 2.602f) / (3f - 2.602f);
            dynamicSize = Mathf.Lerp(50, 75, t);
        }

        dynamicSize = Mathf.RoundToInt(Mathf.Clamp(dynamicSize, 28f, 100f));

        var textBuilder = preset.GetBuilder();
        textBuilder = textBuilder.SetFontSize((int)dynamicSize);
        textBuilder = textBuilder.SetText(damageText);
        textBuilder = textBuilder.SetTextValue(Mathf.Min(attackEvent.damage * 0.1f, 10));
        textBuilder = textBuilder.SetPosition(pos + randomPos);
        textBuilder.Build();
    }

    private async UniTask Initialize(bool isRevive = false)
    {
        LastingEffectHolder.Clear();

        EntityHighLight.Reset();

        _freezeMoveCounter = 0;
        _freezeMoveCounterCache = 0;

        if (IsInitialized)
        {
            if (isServer)
            {
                if (isRevive)
                {
                    Health = Stat.MaxHealth.Value * PlayerStat.HealRatioOnRevive.Value;
                    Item.ResetItemPosition();
                    Item.ResetItemRotation();

                    if (_singlePlayArmorModifier != null)
                    {
                        var daddy = PlayerManager.Daddy;
                        if (daddy != null && !daddy.IsDead)
                        {
                            RestoreSinglePlayArmor();
                        }
                    }
                }
                else
                {
                    Stat.MaxHealth.ForceCalculateValue();

                    ProcessSingleStat();

                    initHealth = Stat.MaxHealth.BaseValue;

                    PlayerLevel.Exp = 0;

                    if (IsKing)
                    {
                        Stat.MaxHealth.BaseValue *= 1.3f;
                        Stat.MoveSpeed.BaseValue *= 1.15f;
                        PlayerStat.EatSpeed.AddStatModifier(new StatModifierAdditive(this, 0.2f,
                            StatOrderType.Plus));
                    }

                    Health = Stat.MaxHealth.Value;
                }
            }
        }

        IsForceDead = false;

        Attack.playerAnimation.Reset();

        OnPlayerInitialized?.Invoke(this, isRevive);

        Tombstone = null;

        Attack.ResetAttackCount();

        PlayerLevel.CallExpChanged();

        await PlayerObjectController.WaitForInitializeAsync();

        await UniTask.WaitUntil(() => NetworkClient.ready, cancellationToken: destroyCancellationToken);
        CmdRequestSyncHealth(null);

        if (isLocalPlayer)
        {
            // 씬이 로비가 아니면 카메라 타겟 설정

            if (SceneManager.GetActiveScene().name != "Lobby")
                Define.CinemachineCamera.SetFollow(transform);
        }
    }

    private void ProcessSingleStat()
    {
        if (SceneManager.GetActiveScene().name == "GameMerge")
        {
            var playerCountStat = Database.Search<PlayerCountStat>(PlayerManager.RoomPlayerCount.ToString());
            var attackDamageStat = playerCountStat.AttackDamageMultiplier;
            var healthMultiplier = playerCountStat.HealthMultiplier;
            var kingHealthMultiplier = playerCountStat.KingHealthMultiplier;

            if (PlayerController.PlayerType == PlayerType.AI)
            {
                if (PlayerManager.RoomPlayerCount == 1)
                {
                    ApplySinglePlayArmor();
                }
                else
                {
                    var aiPlayers =
                        PlayerManager.Players.Aggregate(0, (current, player) =>
                            player.Player.PlayerController.PlayerType == PlayerType.AI && player.Player.Id < Id
                                ? current + 1
                                : current);

                    Stat.Armor.BaseValue = _armorStats[aiPlayers];
                }
            }

            if (IsKing)
                Stat.MaxHealth.BaseValue *= kingHealthMultiplier;
            else
                Stat.MaxHealth.BaseValue *= healthMultiplier;

            Stat.AttackDamage.BaseValue *= attackDamageStat;
        }
    }

    private StatModifierFix _singlePlayArmorModifier;

    [Server]
    private void ApplySinglePlayArmor()
    {
        _singlePlayArmorModifier = new StatModifierFix(this, 80, StatOrderType.Plus);
        Stat.Armor.AddStatModifier(_singlePlayArmorModifier);

        var daddy = PlayerManager.Daddy;
        if (daddy == null) return;

        daddy.OnServerDeadEvent += OnSinglePlayDaddyDead;
        daddy.OnPlayerInitialized += OnSinglePlayDaddyRevived;
    }

    [Server]
    private void RemoveSinglePlayArmor()
    {
        if (_singlePlayArmorModifier == null) return;
        Stat.Armor.RemoveStatModifier(_singlePlayArmorModifier);
    }

    [Server]
    private void RestoreSinglePlayArmor()
    {
        if (_singlePlayArmorModifier == null) return;
        Stat.Armor.AddStatModifier(_singlePlayArmorModifier);
    }

    private void OnSinglePlayDaddyDead(AttackEvent attackEvent)
    {
        RemoveSinglePlayArmor();
    }

    private void OnSinglePlayDaddyRevived(Player player, bool isRevive)
    {
        if (isRevive) RestoreSinglePlayArmor();
    }


    [Server]
    public void Dead(AttackEvent attackEvent)
    {
        StatisticCollector.Collect("playerDeath", new
        {
            playerId = PlayerObjectController.PlayerId,
            attackerId = attackEvent.attacker != null ? attackEvent.attacker.Data.Id : "unknown",
            damageType = attackEvent.damageType.ToString(),
            playerLevel = PlayerLevel.Level,
        });
        
        LastingEffectHolder.Clear();

        RpcOnDead();

        GameStatistic.AddScore(this, StatisticType.Death, 1);

        Vector2 deadPos = transform.position;

        if (attackEvent.attacker != null && attackEvent.attacker.Data.Id is "Entity_SnakeBoss_198")
            deadPos = new Vector3(0, 14, 0);

        Tombstone =
            NetworkPoolManager.Get(tombstonePrefab, netIdentity.connectionToClient, deadPos, Quaternion.identity);
        Tombstone.ServerInitialize(this);

        OnTombstoneInitialized?.Invoke(Tombstone);

        LivingEntityManager.Instance.Kill(LastAttackEvent);

        ItemHolder.IsCanPickUp = true;

        ItemHolderController.Drop();

        DeathLog(attackEvent);
    }

    [ClientRpc]
    public override void RpcOnDead()
    {
        LastingEffectHolder.ClearLocal();
        DisablePlayer();

        if (isLocalPlayer)
        {
            OnLocalPlayerDead();
        }

        var volume = isLocalPlayer ? 0.8f : 0.6f;

        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.PlayerDeath,
            AudioType = AudioType.SFX,
            Volume = volume,
            MinDistance = isLocalPlayer ? 100 : 2,
            MaxDistance = isLocalPlayer ? 100 : 20,
            Position = CenterPos,
            IsRandomPitch = true
        });
        
        var effect = PoolManager.Get(DeadEffect.Value, transform.position, Quaternion.identity);
        effect.Play();
        PoolManager.Release(effect, 3);
        Shield.Reset();
        LastingEffectHolder.Clear();
        Attack.playerAnimation.Reset();

        _freezeMoveCounter = 0;
        _freezeMoveCounterCache = 0;

        if (LastAttackEvent is null) return;

        OnClientDeadEvent?.Invoke(LastAttackEvent);
    }

    private async UniTaskVoid AutoReviveAsync(CancellationTokenSource cts)
    {
        await UniTask.Delay(TimeSpan.FromSeconds(respawnTime), cancellationToken: cts.Token);

        Respawn();
    }

    private void OnLocalPlayerRespawn()
    {
        _globalVolumeCts?.Cancel();
        _globalVolumeCts?.Dispose();
        _globalVolumeCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        transform.DOKill();
        spriteTransform.DOKill();

        if (SceneManager.GetActiveScene().name != "Lobby")
            Define.CinemachineCamera.SetFollow(transform);

        Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculatorFromSource(this, 0.5f).SetUpdate(true)
            .WithCancellation(_globalVolumeCts.Token);

        MonoSingleton<GlobalVolume>.Instance.TryGetProfile(out ColorAdjustments colorAdjustments);

        colorAdjustments.colorFilter.DOColor(Color.white, 0.5f).SetUpdate(true).WithCancellation(_globalVolumeCts.Token);
        colorAdjustments.saturation.DOFloat(0, 0.5f).SetUpdate(true).WithCancellation(_globalVolumeCts.Token);

        MonoSingleton<GlobalVolume>.Instance.TryGetProfile(out Vignette vignette);
        vignette.intensity.DOFloat(0, 0.5f).SetUpdate(true).WithCancellation(_globalVolumeCts.Token);
    }

    private void OnLocalPlayerDead()
    {
        _globalVolumeCts?.Cancel();
        _globalVolumeCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        Define.CinemachineCamera.OrthographicSizeValue
            .AddCalculator(new LocalCalculatedValue.Calculator(this, 1.5f), 2f)
            .WithCancellation(_globalVolumeCts.Token);

        MonoSingleton<GlobalVolume>.Instance.TryGetProfile(out ColorAdjustments colorAdjustments);
        colorAdjustments.colorFilter.value = new Color(.3f, .3f, .3f);
        colorAdjustments.colorFilter.DOColor(new Color(155f / 255f, 175f / 255f, 1f), 2f).SetUpdate(true)
            .WithCancellation(_globalVolumeCts.Token);
        colorAdjustments.saturation.DOFloat(-35, 2f).From(0).SetUpdate(true).WithCancellation(_globalVolumeCts.Token);

        RumbbleManager.StartRumbble(0.7f, 1.5f, 0.4f).Forget();
    }

    private void DisablePlayer()
    {
        gameObject.SetActive(false);
    }

    [Command]
    public void CmdRespawn(Vector3 respawnPos)
    {
        if (!IsDead) return;
        OnPlayerRespawn(respawnPos);
    }

    [Server]
    public void Respawn(Vector3? respawnPosition = null)
    {
        StatisticCollector.Collect("playerRevive", new
        {
            playerId = PlayerObjectController.PlayerId
        });
        
        OnPlayerRespawn(respawnPosition ?? transform.position);

        Tombstone?.TombStoneItem.Remove();
    }

    [ClientRpc]
    private void OnPlayerRespawn(Vector3 respawnPos)
    {
        GameLogger.LogLocal(new PlayerReviveLog
        {
            PlayerId = PlayerObjectController.PlayerId
        });

        if (isLocalPlayer)
            OnLocalPlayerRespawn();

        gameObject.SetActive(true);

        transform.position = respawnPos;

        Item.ResetItemPosition();
        Item.ResetItemRotation();
        Item.ResetNetworkTransformState();

        Initialize(true).Forget();

        if (isServer)
        {
            LastingEffectHolder.Add(new InvincibleEffect(this, 1.2f));
        }
    }

    /// <summary>
    /// 로비에서 인원을 강퇴시킬 때 호출됩니다.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdOnKick()
    {
        if (PlayerController.PlayerType == PlayerType.AI)
        {
            ItemHolder.HoldingItem?.Drop();
        }
    }

    [Command(requiresAuthority = false)]
    public void CmdOnLucky(float chance)
    {
        RpcOnLucky(chance);
    }

    [ClientRpc]
    public void RpcOnLucky(float chance)
    {
        OnLuckyEvent?.Invoke(this, new LuckEventArgs(this, chance));
    }

    public EventHandler<LuckEventArgs> OnLuckyEvent;

    private void PlayLuckyEffect(object sender, LuckEventArgs e)
    {
        if (e.Player != this) return;
        
        var particle = NetworkSingleton<EffectManager>.Instance.CreateEffect(
            _luckyEffect.Value, 
            CenterPos, 
            Quaternion.identity, 
            default(Color),
            -1f,
            Center.gameObject)
            .GetComponent<ParticleSystem>();

        var burstCount = (100 - e.Chance * e.Player.Stat.LuckMultiplier) / 99f * 7f + 1;

        if (TraitHolder.IsHaveTrait("Trait_LuckyCharm"))
        {
            burstCount /= 2f;
            NetworkSingleton<EffectManager>.Instance.CreateEffect(
                    _luckyGoldEffect.Value,
                    CenterPos, 
                    Quaternion.identity, 
                    default(Color),
                    -1f,
                    Center.gameObject)
                .GetComponent<ParticleSystem>()
                .emission.SetBurst(0, new ParticleSystem.Burst(0, burstCount));
        }
        
        particle.emission.SetBurst(0, new ParticleSystem.Burst(0, burstCount));
    }

    private void DeathLog(AttackEvent attackEvent)
    {
        var damageTypes = attackEvent.damageType;
        var types = System.Enum.GetValues(typeof(DamageType))
            .OfType<DamageType>()
            .Where(x => attackEvent.damageType.HasFlagNonAlloc(x));
        
        foreach (var type in types)
        {
            if (type == default) continue;
            
            damageTypes |= type;
            break;
        }
        
        GameLogger.Log(new DeathLog
        {
            DamageType = damageTypes,
            PlayerId = PlayerObjectController.PlayerId,
            AttackerNetId = attackEvent.attacker != null ? attackEvent.attacker.netId : 0
        });
    }
    
    public float GetWeaponDamage()
    {
        var playerDamage = Stat.AttackDamage.Value;
        if (WeaponHandler == null)
            return playerDamage;

        if (!WeaponHandler.IsWeapon)
            return playerDamage;

        var pData = WeaponHandler.CurrentWeapon.RankController.RankData.AttackDamage;

        if (pData.Type == ValueModifyType.Add)
            return playerDamage + Stat.AttackDamage.GetCalculateValue(pData.Value);
        else if (pData.Type == ValueModifyType.Multiply)
            return playerDamage * pData.Value;

        return Stat.AttackDamage.GetCalculateValue(pData.Value);
    }

    public float GetHeight()
    {
        return ScaleController.CurrentScale.y;
    }
}
