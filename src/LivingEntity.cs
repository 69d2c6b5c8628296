/*
 * Gives an entity networked health, stats, shield, damage, healing, freezing, throwing and death,
 * with Mirror's server as the authority. Awake caches sibling components and helpers.
 * OnStartClient applies the entity's data stats, sets starting health, attaches an HP bar and
 * marks the entity initialized. Damage runs OnTakeDamage, then the subclass hook, then the shield
 * and health loss, and then DeathProcessing. Death goes through an animation or a production wait
 * to RpcOnDead, which releases the object to the pool. Stat changes are buffered and sent once per
 * frame, late joiners get a full stat and health sync, and OnDespawned resets everything for pool
 * reuse.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using CyvaVan.Util.CommandInterpreter;
using CyvaVan.Util.Preset;
using LastingEffects;
using Mirror;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;
using Random = UnityEngine.Random;
using ZLinq;

[RequireComponent(typeof(LivingEntityShield))]
[RequireComponent(typeof(ScaleController))]
public class LivingEntity : Entity, IDamageTaker, IHealTaker, CyvaVan.Data.IWithData<Data.LivingEntity>, IThrower, IItemDamageTaker, Floor.IFloorReady
{
    /// <summary>
    /// Holds every stat of the entity. The server buffers its changes for RpcSyncStat, and clients
    /// write received values back through ApplyChange.
    /// </summary>
    [field: SerializeField] public StatStorage Stat { get; private set; } = new();
    [SerializeField] protected Transform spriteTransform;
    
    /// <summary>
    /// These three values place the HP bar; OnDrawGizmos draws a marker at that spot.
    /// FormerlySerializedAs keeps values that were saved under the older field names.
    /// </summary>
    [FormerlySerializedAs("HpBarOffset")] public float hpBarOffset = 1;
    [FormerlySerializedAs("HpBarXOffset")] public float hpBarXOffset;
    [FormerlySerializedAs("HpBarScale")] public float hpBarScale = 1;

    /// <summary>
    /// RpcOnDead reads this flag on the server; when false, the dead object is not released to the
    /// pool.
    /// </summary>
    [SerializeField] private bool isDestroyOnDead = true;
    /// <summary>
    /// When false, OnStartClient attaches no HPSliderCanvas and HpSlider stays null.
    /// </summary>
    [SerializeField] private bool isShowHpBar = true;
    /// <summary>
    /// Checked by BounceFeedBack before it calls EntityHitBounce.
    /// </summary>
    [SerializeField] private bool bounceable = true;
    /// <summary>
    /// Checked by HighLightFeedback before the hit flash.
    /// </summary>
    [SerializeField] private bool isHighLighted = true;

    /// <summary>
    /// Invoked on each client in RpcDamageTaken, after the bounce and highlight feedback.
    /// </summary>
    [FormerlySerializedAs("OnHitEvent")] public UnityEvent<AttackEvent> onHitEvent = new();

    public event OnDamageTakenDelegate OnClientDamageTaken;
    public event Action<HealEvent> OnClientHealTaken;

    /// <summary>
    /// Raised by InternalSetHealth on whichever side calls it, and by RpcHealthChanged on clients
    /// that are not the server.
    /// </summary>
    public event Action<float> OnClientHealthChanged;
    /// <summary>
    /// Raised only through SetHealthWithoutNotify and its RPC, where OnClientHealthChanged stays
    /// silent.
    /// </summary>
    public event Action<float> OnClientHealthChangedWithoutEffect;

    public event Action<float, float> OnClientHealthChangedWithOldValue;

    /// <summary>
    /// Raised only when InternalSetHealth runs with isServer, before the new value is broadcast.
    /// </summary>
    public event Action<float, float> OnServerHealthChangedWithOldValue;
    
    public event Action<LivingEntity, float> OnClientHealthChangedWithLivingEntity;

    public event Action<Vector2> OnGrounded;
    // 지상에 존재하는가?
    public event Action<bool> OnIsGroundedChanged;

    public event Action OnEntityDespawn; // 오브젝트 풀링에 반환될 때 호출

    /// <summary>
    /// Raised in OnStartClient after ApplyEntityStat has filled the stats and before health is set.
    /// </summary>
    public event Action OnStatInitialized;

    public event Action OnHpSliderInitialized;

    public event Action OnInitStatEvent; // 모든 스탯 초기화 완료될 떄 호출

    public event Action<HealEvent> OnHealTargetEvent; // Healer에서 호출, HealTaker아님

    public event Action<bool> OnFreezeChanged; // 서버에서만 작동

    public event Action<LivingEntity> OnLivingEntityDead;

    public event Action<LivingEntity, AttackEvent> OnLivingEntityDeadGoodbye;

    /// <summary>
    /// Filled from Data.StatusEffect in ApplyEntityStat.
    /// </summary>
    [NonSerialized] public StatusEffect ImmuneStatusEffect;

    /// <summary>
    /// Of the four pipelines, this class runs only TakeHealPreProcessor, inside OnTakeHeal; the
    /// other three are not run anywhere in this class.
    /// </summary>
    public readonly EventPreProcessor<AttackEvent> AttackPreProcessor = new();
    public readonly EventPreProcessor<AttackEvent> TakeDamagePreProcessor = new();
    public readonly EventPreProcessor<AttackEvent> SecondTakeDamagePreProcessor = new();
    public readonly EventPreProcessor<HealEvent> TakeHealPreProcessor = new();
    
    /// <summary>
    /// Rolls again on every read. Random.Range(0, 100) gives an int from 0 to 99, so a
    /// CriticalPercent of 25 succeeds on 25 of 100 outcomes, and reading this twice for one attack
    /// gives two separate rolls.
    /// </summary>
    public bool IsCritical => Random.Range(0, 100) < Stat.CriticalPercent.Value;
    
    /// <summary>
    /// GetComponent is called once and the result is cached in _scaleController.
    /// </summary>
    public ScaleController ScaleController => _scaleController ??= GetComponent<ScaleController>();

    /// <summary>
    /// The key is the exact runtime type, so the first component of each type found in the children
    /// wins, and a lookup by a base type finds nothing.
    /// </summary>
    private Dictionary<Type, LivingEntityComponent> _livingEntityComponents = new();
    public EntityHighLight EntityHighLight { get; private set; }
    public EntityDissolve EntityDissolve { get; private set; }

    public Transform SpriteTransform => spriteTransform;

    public ItemHolder ItemHolder { get; private set; }
    public EntityHitBounce EntityHitBounce { get; set; }
    
    public AttackEvent LastAttackEvent { get; private set; }
    public void SetLastAttackEvent(AttackEvent attackEvent) => LastAttackEvent = attackEvent;
    
    public IPingable Pingable { get; private set; }
    
    public ISummonable Summonable { get; private set; }

    public bool IsInitialized { get; private set; }

    public LivingEntityShield Shield { get; private set; }
    
    /// <summary>
    /// Writes are accepted only on the server; clients receive health through RpcHealthChanged,
    /// TargetSyncHealth or InternalSetHealth.
    /// </summary>
    public float Health 
    {
        get => _health;
        set 
        {
            if (!NetworkServer.active) 
            {
                Debug.LogError("Health 속성은 서버에서만 설정할 수 있습니다.");
                return;
            }
            InternalSetHealth(value);
        }
    }

    /// <summary>
    /// Updates the stored and reactive health and raises only the without-effect event, so
    /// damage-style listeners stay silent. On the server the value is also pushed to clients.
    /// </summary>
    public void SetHealthWithoutNotify(float value)
    {
        _health = value;
        _healthReactive.Value = value;
        OnClientHealthChangedWithoutEffect?.Invoke(value);
        
        if (isServer) RpcChangeHealthWithoutEffect(_pendingHealthRatio, value);
    }
    
    [ClientRpc]
    private void RpcChangeHealthWithoutEffect(float old, float curHp)
    {
        // The host already ran the body of SetHealthWithoutNotify, so it skips the RPC to avoid
        // raising the event twice.
        if (NetworkServer.active) return;

        _health = curHp;
        _healthReactive.Value = curHp;
        OnClientHealthChangedWithoutEffect?.Invoke(curHp);
        TrackingHelper.UpdateContext();
    }

    /// <summary>
    /// Skips the server-only check of Health, so clients use it to apply synced values. Only on the
    /// server does it also raise the server event and broadcast the old and new values.
    /// </summary>
    public void InternalSetHealth(float value)
    {
        var old = _health;
        _health = value;
        _healthReactive.Value = value;
        OnClientHealthChanged?.Invoke(_health);
        if (isServer)
        {
            OnServerHealthChangedWithOldValue?.Invoke(old, _health);
            RpcHealthChanged(old, _health);
        }
    }
    
    /// <summary>
    /// The local value is stored first. The server then broadcasts it, while a ready client asks
    /// the server through a command. Without a NetworkIdentity the change stays local.
    /// </summary>
    public bool IsInvincible
    {
        get => _isInvincible;
        set
        {
            _isInvincible = value;
            if (netIdentity == null) return;
            if (NetworkServer.active) RpcSetIsInvincible(value);
            else if (NetworkClient.ready) CmdSetIsInvincible(value);
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdSetIsInvincible(bool value, NetworkConnectionToClient sender = null)
    {
        // A client sets it only for an entity it owns; the server sets the others itself.
        if (connectionToClient != sender) return;
        // On a host the setter has already written the field on this same object, so only a remote
        // sender's value is stored here.
        if (sender != NetworkServer.localConnection) _isInvincible = value;
        RpcSetIsInvincible(value);
    }

    [ClientRpc]
    private void RpcSetIsInvincible(bool value)
    {
        // The host skips this because it already holds the value.
        if (NetworkServer.active) return;
        _isInvincible = value;
    }
    
    /// <summary>
    /// Any of three conditions counts as dead: health at zero or below, a forced death (force kill
    /// or OnDestroy), or a disabled component (OnDisable clears _isEnabled).
    /// </summary>
    public bool IsDead => Health <= 0 || IsForceDead || !_isEnabled;
    
    /// <summary>
    /// Derived from the reactive health alone, so the forced-death and disabled cases that IsDead
    /// counts are not reflected here.
    /// </summary>
    public ReadOnlyReactiveProperty<bool> IsDeadReactive => _healthReactive.Select(h => h <= 0f).ToReadOnlyReactiveProperty();

    /// <summary>
    /// Freezes stack as a count. The server changes it through the commands below, and the SyncVar
    /// carries the count to clients.
    /// </summary>
    [SyncVar] private int _freezeCounter = 0;

    private int FreezeCounter
    {
        get => _freezeCounter;
        set
        {
            // The event fires only on a real change. For example, 0→1 fires true, 1→2 fires true
            // again, and 1→0 fires false.
            if (_freezeCounter == value) return;

            _freezeCounter = value;
            if (NetworkServer.active) OnFreezeChanged?.Invoke(_freezeCounter > 0);
        }
    }

    public LastingEffectHolder LastingEffectHolder { get; private set; }

    /// <summary>
    /// Each true asks the server to add one and each false to subtract one, so every freeze needs a
    /// matching unfreeze. Where no client is active, the setter does nothing.
    /// </summary>
    public bool IsFreeze
    {
        get => _freezeCounter > 0;
        
        set
        {
            if (!NetworkClient.active) return;

            if (value) CmdIncreaseFreezeCounter();
            else CmdDecreaseFreezeCounter();
        }
    }

    public IWatching Watching { get; private set; }

    public Vector3 SpriteTransformOffset { get; private set; }

    public bool IsShowHpBar => isShowHpBar;
    public HPSliderCanvas HpSlider { get; private set; }

    [FormerlySerializedAs("_rootCollider")] [SerializeField] private Collider2D rootCollider;

    public Collider2D RootCollider => rootCollider;

    private bool _isGroundedEntity;
    
    /// <summary>
    /// The setter raises OnIsGroundedChanged on every assignment, even when the value is unchanged.
    /// ApplyEntityStat sets it true, and a throw sets it false until landing.
    /// </summary>
    public bool IsGroundedEntity
    {
        get => _isGroundedEntity;
        private set
        {
            _isGroundedEntity = value;
            OnIsGroundedChanged?.Invoke(value);
        }
    }

    public bool IsDestroyOnDead
    {
        get => isDestroyOnDead;
        set => isDestroyOnDead = value;
    }

    /// <summary>
    /// Builds local helpers and caches components for every instance. It also schedules
    /// OnLastUpdate, which flushes buffered stat changes, for the end of each frame until the
    /// object is destroyed.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        _livingEntityComponents = new Dictionary<Type, LivingEntityComponent>();
        foreach (var livingEntityComponent in GetComponentsInChildren<LivingEntityComponent>())
        {
            var componentType = livingEntityComponent.GetType();
            // Only the first component found of each type is kept.
            if (!_livingEntityComponents.ContainsKey(componentType))
                _livingEntityComponents[componentType] = livingEntityComponent;
        }

        Pingable = GetComponent<IPingable>();
        Summonable = GetComponent<ISummonable>();
        Watching = GetComponent<IWatching>();
        Shield = GetComponent<LivingEntityShield>();

        _deadProductionDirector = GetComponentInChildren<DeadProductionDirector>(true);

        EntityHighLight = new EntityHighLight(this);
        EntityDissolve = new EntityDissolve(this);

        // The vertical gap between CenterPos and the root position. OnSpawned scales it by
        // yGapRatio for the hit bounce.
        _originYGap = CenterPos.y - transform.position.y;

        LastingEffectHolder = new LastingEffectHolder(this);

        _livingEntityAnimation = GetComponent<ILivingEntityAnimation>();

        ItemHolder = GetComponent<ItemHolder>();

        SpriteTransformOffset = spriteTransform.localPosition;

        // Goes through the property so the server raises OnFreezeChanged if a stale count was
        // present.
        FreezeCounter = 0;

        UpdateEventHelper.Create(OnLastUpdate, PlayerLoopTiming.LastPostLateUpdate, destroyCancellationToken);

        // 서버만 실행됨
        if (NetworkServer.active)
        {
            // The critical chance gets one additive modifier, starting at 0, which luck changes
            // update later.
            _criticalPercentModifier = new StatModifierAdditive(this, 0, StatOrderType.AdditiveModifier); 
            Stat.CriticalPercent.AddStatModifier(_criticalPercentModifier);
            
            Stat.Luck.OnValueChanged += (old, value) =>
            {
                // A change starting from zero or below leaves the modifier unchanged. Otherwise
                // luck maps to crit at one tenth: luck 40 gives +4 percent.
                if (old <= 0) return;
                
                var criticalPercent = value /10f;
                _criticalPercentModifier.Value = criticalPercent;
                Stat.CriticalPercent.Refresh();
            };

            Stat.MaxHealth.OnValueChanged += (old, value) =>
            {
                // Keeps the health ratio across max health changes. At 50 of 100 health, a max of
                // 200 gives 100 health. When the old max was about 0, the ratio is 1 and health
                // becomes full.
                var healthRatio = Mathf.Approximately(old, 0) ? 1f : Health / old;
                Health = value * healthRatio;
            };
        }
    }

    /// <summary>
    /// Throws when no component of exactly type T was cached; TryGetLivingEntityComponent is the
    /// version that does not throw.
    /// </summary>
    public T GetLivingEntityComponent<T>() where T : LivingEntityComponent
    {
        var type = typeof(T);
        if (_livingEntityComponents.TryGetValue(type, out var result))
        {
            return (T)result;
        }
        
        throw new Exception($"LivingEntityComponent of type {type} not found on {name}.");
    }
    
    public bool TryGetLivingEntityComponent<T>(out T component) where T : LivingEntityComponent
    {
        var type = typeof(T);
        if (_livingEntityComponents.TryGetValue(type, out var result))
        {
            component = (T)result;
            return true;
        }
        
        component = null;
        return false;
    }

    protected virtual void Start()
    {
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        EntityHighLight?.StopFade();
        // Clearing _isEnabled makes IsDead true while the component is disabled.
        _isEnabled = false;
    }

    protected override void OnDestroy()
    {
        // The HP bar is removed only if this entity still owns it, since the slider may have been
        // handed to another entity.
        LastingEffectHolder.ClearLocal();

        if (HpSlider?.Owner == this)
        {
            HpSlider.RemoveHpBar();
            HpSlider = null;
        }

        EntityDissolve?.Dispose();

        // Setting the flag makes IsDead true for anything that still reads this entity during
        // teardown.
        IsForceDead = true;
        base.OnDestroy();
    }

    /// <summary>
    /// Draws an X at the HP bar position, 1 unit wide and 0.1 × hpBarScale tall; hpBarScale 1 gives
    /// an X 0.1 tall.
    /// </summary>
    private void OnDrawGizmos()
    {
        Gizmos.color = Color.red;

        var position = (Vector3)CenterPos +
                       Vector3.up * hpBarOffset +
                       Vector3.right * hpBarXOffset;

        var offset = Vector3.up * (hpBarScale * 0.05f);

        Gizmos.DrawLine(position + Vector3.left * 0.5f + offset,
            position + Vector3.right * 0.5f - offset);

        Gizmos.DrawLine(position + Vector3.left * 0.5f - offset,
            position + Vector3.right * 0.5f + offset);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        _isEnabled = true;
    }

    public void OnTakeDamage(AttackEvent attackEvent)
    {
        // Attacks before initialization, or on a destroyed Unity object, are ignored.
        if (!IsInitialized || this == null) return;

        // An invincible entity still takes damage whose type has any of these four flags.
        if (IsInvincible &&
            !attackEvent.damageType.HasAnyFlag(DamageType.BackBreak | DamageType.Shared | DamageType.Starvation |
                                               DamageType.IgnoreInvincible)) return;
        // The event is stored before the force-kill branch because RpcOnDead later reports death
        // from LastAttackEvent.
        LastAttackEvent = attackEvent;
        
        // 공용 이벤트는 동기화 안함
        // 스탯도 따로 동기화 할 것이므로 그것도 ㄴㄴ
        if (isServer) RpcUpdateLastAttackEvent(attackEvent);

        // A force kill skips the hook, the shield, the damage events and the health change, and
        // dies at once.
        if (attackEvent.isForceKill)
        {
            IsForceDead = true;
            DeathProcessing(attackEvent);
            return;
        }

        // Subclasses may rewrite the event by ref here, for example lowering damage to zero for an
        // evade, which the check below then stops.
        OnDamageProcessing(ref attackEvent);

        if (IsDead && !attackEvent.isForceKill) return;

        // Zero or negative damage stops here, so no damage event, aggregate record or hit feedback
        // happens.
        if (attackEvent.damage <= 0) return;
        
        OnServerDamageTaken?.Invoke(attackEvent);

        if (attackEvent.attacker is Player attacker)
            DamageAggregator.Record(attacker.PlayerObjectController.PlayerId, Data.Id, attackEvent.damageType.ToString(), attackEvent.damage, attackEvent.isCritical);

        // Clients play hit feedback before health is lowered, so BounceFeedBack sees the health
        // from before the hit.
        RpcDamageTaken(attackEvent);

        // Checked again because handlers of OnServerDamageTaken ran in between and may have killed
        // the entity.
        if (IsDead)
        {
            DeathProcessing(attackEvent);
            return;
        }

        // The shield absorbs first, then RealDamageModifier may replace the amount that is left.
        var realDamage = ReturnRealDamage(attackEvent);

        if (RealDamageModifier != null)
        {
            realDamage = RealDamageModifier(attackEvent, realDamage);
        }

        // Health only drops where the server is active, because the Health setter refuses and logs
        // elsewhere.
        Health -= realDamage;

        // For example, 10 health hit by 12 real damage leaves −2, which starts death processing.
        if (Health <= 0)
        {
            DeathProcessing(attackEvent);
        }
    }

    /// <summary>
    /// Poison damage, or a player with the Trait_NoShield trait, bypasses the shield and returns
    /// the raw damage. Everything else returns what Shield.ProcessDamage leaves.
    /// </summary>
    public float ReturnRealDamage(AttackEvent attackEvent)
    {
        var noShield = false;
        if (this is Player player)
        {
            noShield = player.TraitHolder.IsHaveTrait("Trait_NoShield", true);
        }
        
        var isPoison = (attackEvent.damageType & DamageType.Poison) != 0;
        return !(isPoison || noShield) ? Shield.ProcessDamage(attackEvent): attackEvent.damage;
    }

    /// <summary>
    /// Runs only on the server, for a living target and a heal of zero or more, and only if the
    /// preprocessors leave the event processable.
    /// </summary>
    public void OnTakeHeal(HealEvent healEvent)
    {
        if (IsDead) return;
        if (healEvent.HealAmount < 0) return;
        if(!NetworkServer.active) return;
        
        TakeHealPreProcessor.Process(healEvent);
        if (!healEvent.IsProcessable) return;
        
        // Clamps to max health: 90 health healed by 20 with a max of 100 becomes 100.
        Health = Mathf.Min(Health + healEvent.HealAmount, Stat.MaxHealth.Value);
        RpcTakeHeal(healEvent);
        if (this is Player p)
            HealAggregator.Record(p.PlayerObjectController.PlayerId, healEvent.HealTypes.ToString(), healEvent.HealAmount);
    }

    [ServerCallback]
    public void AddShield(ShieldEvent shieldEvent)
    {
        if (!NetworkServer.active) return;
        shieldEvent.PreviousShieldAmount = Shield.ShieldAmount;
        shieldEvent.Target = this;
        
        if (this is Player player)
        {
            var shieldAmount = shieldEvent.ShieldAmount * player.PlayerStat.ShieldMultiplier.Value;

            // When a player is already at the cap, the text is shown and the method returns, so
            // OnShieldAmountAddEvent is not raised.
            if (player.Shield.ShieldAmount >= player.PlayerStat.MaxShieldAmount.Value)
            {
                if (NetworkServer.active)
                    NetworkSingleton<NPCTextManager>.Instance.CreateNPCText((Vector3)player.CenterPos,
                        new LanguageNetworkString("Script_MaxArmorAmount"));
                return;
            }

            // Adds only up to the cap. With a max of 50, a current value of 40 and a scaled amount
            // of 20, only 10 is added.
            if (player.Shield.ShieldAmount + shieldAmount > player.PlayerStat.MaxShieldAmount.Value)
            {
                shieldAmount = player.PlayerStat.MaxShieldAmount.Value - player.Shield.ShieldAmount;
            }
            player.Shield.ShieldAmount += shieldAmount;
            if (NetworkServer.active)
            {
                // The amount is truncated to an int before it is sent, so 7.8 shows as +7.
                RpcShieldText((int)shieldAmount);
            }
        }
        else
        {
            Shield.ShieldAmount += shieldEvent.ShieldAmount;
        }

        OnShieldAmountAddEvent?.Invoke(shieldEvent);
    }

    [ClientRpc]
    void RpcShieldText(float amount)
    {
        // Only the owning player's client shows the text.
        if (!isLocalPlayer) return;
        if (EntityType == EntityType.Player)
        {
            var builder = DisplayTextUtility.GetPreset(TextType.Shield).GetBuilder();

            builder = builder.SetText(
                $"+{amount}");

            builder = builder.SetPosition(
                (Vector3)CenterPos + (Vector3)DisplayTextUtility.GetRandomPosition(0.3f, 0.5f));

            builder.Build();
        }
    }

    [Server]
    public void ThrowToPoint(Vector3 targetPosition, float jumpHeight = 0.3f, float throwSpeed = 8f, bool isSpin = false, float padding = 0)
    {
        // Only grounded entities are thrown, so a throw in flight is never restarted; a zero speed
        // is refused because the RPC divides by it.
        if (!IsGroundedEntity) return;
        if (throwSpeed == 0) return;

        RpcThrowToPoint(targetPosition, jumpHeight, throwSpeed, isSpin, padding);
    }


    [ClientRpc]
    public void RpcDamageTaken(AttackEvent attackEvent)
    {
        BounceFeedBack();
        HighLightFeedback(attackEvent);
        onHitEvent?.Invoke(attackEvent);
        OnClientDamageTaken?.Invoke(attackEvent);
    }

    public void BounceFeedBack()
    {
        // Bounces only while health is zero or above and bouncing is enabled.
        if (Health >= 0 && bounceable)
            EntityHitBounce?.Bounce();
    }

    public void HighLightFeedback(AttackEvent attackEvent)
    {
        if (isHighLighted)
            EntityHighLight?.Hit(attackEvent);
    }

    [ClientRpc]
    private void RpcTakeHeal(HealEvent healEvent)
    {
        // Listeners always get the event, but heals below 1 show no text.
        OnClientHealTaken?.Invoke(healEvent);
        if (healEvent.HealAmount < 1) return;
        
        if (EntityType == EntityType.Player)
        {
            if (healEvent.IsDamageText)
            {
                // The text appears only when this entity is the healer or the target of the heal.
                if (healEvent.Healer == this || healEvent.Target == this)
                {
                    var builder = DisplayTextUtility.GetPreset(TextType.Heal).GetBuilder();

                    builder = builder.SetText(
                        "+" + healEvent.HealAmount.ToIntString());

                    // The text value is a tenth of the heal, capped at 10: 40 gives 4, and 250
                    // gives 10.
                    builder = builder.SetTextValue(Mathf.Min(healEvent.HealAmount * 0.1f, 10f));

                    builder = builder.SetPosition(
                        (Vector3)CenterPos + (Vector3)DisplayTextUtility.GetRandomPosition(0.3f, 0.5f));

                    builder.Build();
                }
            }
        }
    }

    /// <summary>
    /// Sets health as a fraction of max health, so 0.5 with a max of 200 gives 100. Before
    /// initialization the ratio is only stored in _pendingHealthRatio, which InitializeHealth
    /// reads, with 0 meaning none.
    /// </summary>
    public void SetHealth(float healthRatio)
    {
        if (!IsInitialized)
        {
            _pendingHealthRatio = healthRatio;
            return;
        }

        Health = Stat.MaxHealth.Value * healthRatio;
    }

    /// <summary>
    /// Prepares an entity each time it starts on a client, host included. Stats come from data
    /// before initialization is raised, then health is set, then the HP bar is attached, and last
    /// the initialized flag is set and its subscribers are called.
    /// </summary>
    public override void OnStartClient()
    {
        if (NetworkServer.active)
        {
            IsInvincible = false;
        }

        IsForceDead = false;

        // Keeps only the z rotation and clears the x and y tilt.
        transform.eulerAngles = new Vector3(0, 0, transform.eulerAngles.z);

        base.OnStartClient();

        ApplyEntityStat();

        Stat.OnStatChanged += OnStatChanged;

        OnStatInitialized?.Invoke();

        GlobalEvent.OnSpawnedLivingEntity(this);

        // Stats are refreshed before InitializeHealth so that it reads the final MaxHealth.
        Stat.Refresh();

        _pendingHealthRatio = 0f;

        InitializeHealth();

        LastingEffectHolder.Clear();

        if (isShowHpBar)
        {
            // A slider already in the children is reused and registered with the manager;
            // otherwise the manager supplies one.
            HpSlider = GetComponentInChildren<HPSliderCanvas>(true);
            if (HpSlider == null) HpSlider = HPSliderManager.GetHpSlider(this);
            else HPSliderManager.GetHpSlider(this, HpSlider);
        }

        OnHpSliderInitialized?.Invoke();

        Stat.MaxHealth.OnValueChanged += OnMaxHealthChanged;

        if (NetworkServer.active)
        {
            // Only the server listens for newly ready clients so it can send them a full sync.
            CustomNetworkManager.OnServerClientReadyEvent += OnServerClientReadyEvent;
        }
        
        _isInitialized = true;
        OnLivingEntityInitializedInternal?.Invoke();
    }

    public bool IsEntityInitialized => _isInitialized;

    /// <summary>
    /// A subscriber added after initialization is called at once and also stays subscribed;
    /// OnDespawned drops all subscribers.
    /// </summary>
    public event Action OnLivingEntityInitialized
    {
        add
        {
            if (_isInitialized) value();
            OnLivingEntityInitializedInternal += value;
        }
        remove => OnLivingEntityInitializedInternal -= value;
    }
    
    private event Action OnLivingEntityInitializedInternal;
    
    private async void OnServerClientReadyEvent(NetworkConnectionToClient connection)
    {
        // The host's local connection shares this object, so it needs no sync.
        if (connection.connectionId == NetworkServer.localConnection.connectionId) return;

        // Waits 100 ms, then sends each stat in serialized form followed by the current health to
        // that one client.
        await UniTask.Delay(100);

        foreach (var (key, value) in Stat.Stats)
        {
            TargetSyncStat(connection, key, value.Serialize());
        }
        
        TargetSyncHealth(connection, Health);
    }

    private void InitializeHealth()
    {
        // Uses a stored ratio if one is set; otherwise health starts full.
        if (_pendingHealthRatio != 0f)
        {
            InternalSetHealth(Stat.MaxHealth.Value * _pendingHealthRatio);
        }
        else
        {
            InternalSetHealth(Stat.MaxHealth.Value);
        }

        // Non-server clients then ask the server for its authoritative health.
        if (isServer) return;
        WaitReadyAndRequestSyncHealth().Forget();
    }

    private async UniTaskVoid WaitReadyAndRequestSyncHealth()
    {
        // Commands need a ready connection, so the request waits for readiness, and the wait is
        // cancelled if the object is destroyed.
        await UniTask.WaitUntil(() => NetworkClient.ready, PlayerLoopTiming.Update, destroyCancellationToken);
        CmdRequestSyncHealth();
    }

    /// <summary>
    /// Ignored while dead or before initialization. On the server, health above the new max is cut
    /// down to it, and the result is sent to every observer except the host.
    /// </summary>
    private void OnMaxHealthChanged(float oldValue, float newValue)
    {
        if (IsDead) return;
        if (IsInitialized == false) return;

        if (NetworkServer.active)
        {
            if (Health > newValue) Health = newValue;

            foreach (var client in netIdentity.observers
                         .Where(client => client.Value != NetworkServer.localConnection))
            {
                TargetSyncHealth(client.Value, Health);
            }
        }
    }

    /// <summary>
    /// Any client may ask; the reply goes only to the asking connection.
    /// </summary>
    [Command(requiresAuthority = false)]
    protected void CmdRequestSyncHealth(NetworkConnectionToClient sender = null)
    {
        TargetSyncHealth(sender, Health);
    }

    [TargetRpc]
    private void TargetSyncHealth(NetworkConnectionToClient target, float health)
    {
        // Applied through InternalSetHealth so that client health listeners fire.
        InternalSetHealth(health);
    }

    public override void OnStopClient()
    {
        base.OnStopClient();
        Stat.OnStatChanged -= OnStatChanged;

        if (NetworkServer.active)
        {
            CustomNetworkManager.OnServerClientReadyEvent -= OnServerClientReadyEvent;
        }
    }

    /// <summary>
    /// Sends all stat changes from this frame in one RPC. An entity with netId 0 is not spawned on
    /// the network, so its changes are dropped, because the buffer is cleared either way.
    /// </summary>
    private void OnLastUpdate()
    {
        if (!NetworkServer.active) return;

        if (_statChangedBuffer.Count <= 0) return;

        if (this.netId != 0) RpcSyncStat(_statChangedBuffer);

        _statChangedBuffer.Clear();
    }

    private void OnStatChanged(StatType statType, byte[] value)
    {
        if (!NetworkServer.active) return;

        // Changes on an inactive object are not buffered.
        if (!gameObject.activeSelf) return;

        _statChangedBuffer.Add(new StatSyncData(statType, value));
    }

    [ClientRpc]
    private void RpcSyncStat(List<StatSyncData> statChangedBuffer)
    {
        // The host already holds these values, so only non-server clients apply them.
        if (NetworkServer.active) return;

        foreach (var statSyncData in statChangedBuffer)
        {
            Stat.ApplyChange(statSyncData.statType, statSyncData.value);
        }
    }

    /// <summary>
    /// One stat change in serialized form, so it can travel in RpcSyncStat and TargetSyncStat.
    /// </summary>
    [Serializable]
    public struct StatSyncData
    {
        public StatType statType;
        public byte[] value;

        public StatSyncData(StatType statType, byte[] value)
        {
            this.statType = statType;
            this.value = value;
        }
    }

    /// <summary>
    /// Resets the entity for pool reuse: visuals, lasting effects, shield, tweens, health, freeze
    /// count and stats. The initialized flag and the init subscribers are cleared, so the next
    /// OnStartClient starts fresh.
    /// </summary>
    public override void OnDespawned()
    {
        base.OnDespawned();

        OnEntityDespawn?.Invoke();

        EntityHighLight.Reset();
        EntityDissolve.Reset();
        LastingEffectHolder.ClearLocal();
        Shield.Reset();

        CancelTween();

        EntityHitBounce?.Kill();

        // Written directly, so no health events fire during the reset.
        _health = 0;
        _healthReactive.Value = 0f;

        FreezeCounter = 0;

        _isInitialized = false;

        Stat.Clear();

        OnLivingEntityInitializedInternal = null;
    }

    /// <summary>
    /// Marks death as started, raises the server death events and records kill statistics. It then
    /// sends RpcDead and starts the path that ends in RpcOnDead, either right after the death
    /// production or through the death animation.
    /// </summary>
    public void DeathProcessing(AttackEvent attackEvent)
    {
        DeadProcessingStarted = true;

        if (attackEvent.damageType.HasAnyFlag(DamageType.Execution))
            EntityDissolve.Dissolve();

        OnServerDeadEvent?.Invoke(attackEvent);
        OnLivingEntityDead?.Invoke(this);
        OnLivingEntityDeadGoodbye?.Invoke(this, attackEvent);

        // Statistics and the night kill count only record a non-player killed by a player.
        if (this is not Player && attackEvent.attacker is Player killer)
        {
            StatisticCollector.Collect("enemyKill", new
            {
                playerId = killer.PlayerObjectController.PlayerId,
                enemyId = Data.Id,
                enemyType = GetType().Name,
                damageType = attackEvent.damageType.ToString(),
                isBoss = GetComponent<BossBase>() != null
            });

            if (NetworkSingleton<DayCycleManager>.IsExist)
                NetworkSingleton<DayCycleManager>.Instance.IncrementNightEnemiesKilled();
        }

        RpcDead(attackEvent);

        // With no death animation, the entity goes straight to the production wait and then
        // RpcOnDead.
        if (_livingEntityAnimation == null)
        {
            WaitForDeadProductionEnd().Forget();
            return;
        }

        _livingEntityAnimation.OnDead(attackEvent);

        // Non-players also get a 10-second fallback in case the animation-end callback never
        // comes.
        if (EntityType != EntityType.Player)
            StartDeathTimeoutCheck(attackEvent).Forget();
    }

    /// <summary>
    /// Waits until the director is gone, has finished or is holding, then sends RpcOnDead. With no
    /// production playing, RpcOnDead is sent at once.
    /// </summary>
    public async UniTask WaitForDeadProductionEnd()
    {
        if (_deadProductionDirector != null && _deadProductionDirector.IsPlaying)
        {
            await UniTask.WaitUntil(() => _deadProductionDirector == null
                                          || !_deadProductionDirector.IsPlaying
                                          || _deadProductionDirector.IsHolding,
                PlayerLoopTiming.Update,
                destroyCancellationToken);
        }

        RpcOnDead();
    }

    /// <summary>
    /// Called when the death animation ends. It starts the production wait on the server and raises
    /// OnDeadAnimationEndEvent.
    /// </summary>
    [ServerCallback]
    public void OnDeadAnimationEnd()
    {
        if (!NetworkServer.active) return;

        WaitForDeadProductionEnd().Forget();
        OnDeadAnimationEndEvent?.Invoke();
    }

    private async UniTaskVoid StartDeathTimeoutCheck(AttackEvent attackEvent)
    {
        if (!NetworkServer.active) return;

        // A previous timeout is cancelled. The new one is linked to destroyCancellationToken, so
        // destroying the object also cancels it.
        DeathTimeoutCts?.Cancel();
        DeathTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        try
        {
            await UniTask.Delay(TimeSpan.FromSeconds(10), cancellationToken: DeathTimeoutCts.Token);

            // After 10 seconds, the finish is forced only if death processing is still pending and
            // the object is still active.
            if (DeadProcessingStarted && gameObject.activeSelf)
            {
                string statData = "";
                foreach (var kvp in Stat.Stats)
                {
                    statData += $"{kvp.Key}: {kvp.Value.Value}, ";
                }
                WaitForDeadProductionEnd().Forget();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    public DeadProductionDirector DeadProductionDirector => _deadProductionDirector;

    [ClientRpc]
    private void RpcDead(AttackEvent attackEvent)
    {
        // Each client raises a global death event built from the attack's attacker, position,
        // direction and strength.
        GameEvent.Invoke(new InGameEvent.LivingEntity.DeathEvent
        {
            Attacker = attackEvent.attacker,
            Target = this,
            Position = attackEvent.position,
            Direction = attackEvent.direction,
            Strength = attackEvent.strength,
            AttackEvent = attackEvent
        });
    }

    // 여기 들어가는 함수는 클라에서도 호출됨.
    [ClientRpc]
    public virtual void RpcOnDead()
    {
        // On the server this ends the timeout and clears DeadProcessingStarted, so the fallback
        // cannot run RpcOnDead a second time.
        if (NetworkServer.active)
        {
            DeathTimeoutCts?.Cancel();
            DeathTimeoutCts = null;
            DeadProcessingStarted = false;
        }

        LastingEffectHolder.ClearLocal();
       
        // Death is reported to listeners and LivingEntityManager only when an attack event was
        // recorded.
        if (LastAttackEvent != null)
        {
            OnClientDeadEvent?.Invoke(LastAttackEvent);
            NetworkSingleton<LivingEntityManager>.Instance.Kill(LastAttackEvent);
        }

        // Only the server releases the object, and only when isDestroyOnDead is set.
        if (!NetworkServer.active) return;

        if (!isDestroyOnDead) return;
        NetworkPoolManager.Release(gameObject);
    }

    [ClientRpc]
    public void RpcUpdateLastAttackEvent(AttackEvent attackEvent)
    {
        LastAttackEvent = attackEvent;
    }

    private void Update()
    {
        // Stat.Update runs every frame.
        Stat.Update();
    }

    // NOTE: 회피, 피해 흡혈 등 끼어들기가 필요한 경우 구현해놓는 가상 메서드
    protected virtual void OnDamageProcessing(ref AttackEvent attackEvent)
    {
    }

    [TargetRpc]
    private void TargetSyncStat(NetworkConnection target, StatType statType, byte[] value)
    {
        // The host already holds server values, so only non-server clients apply them.
        if (!NetworkServer.active) Stat.ApplyChange(statType, value);
    }

    /// <summary>
    /// Builds a force-kill event with no attacker. In OnTakeDamage such an event sets IsForceDead
    /// and goes straight to DeathProcessing, skipping the shield and damage.
    /// </summary>
    public void Kill()
    {
        if (!NetworkServer.active) return;

        var attackEvent = new AttackEvent(null, 99999, Vector2.zero, Vector2.zero, 0)
        {
            isForceKill = true
        };

        this.TakeDamage(attackEvent);
    }

    [ClientRpc]
    private void RpcHealthChanged(float old, float curHp)
    {
        // Non-server clients mirror the server's health and raise every client health event,
        // including the one with the old value.
        if (NetworkServer.active) return;

        _health = curHp;
        _healthReactive.Value = curHp;
        OnClientHealthChanged?.Invoke(curHp);
        OnClientHealthChangedWithOldValue?.Invoke(old, curHp);
        OnClientHealthChangedWithLivingEntity?.Invoke(this, curHp);
        // network context 갱신
        TrackingHelper.UpdateContext();
    }

    #region LivingEntityManager

    public override void OnSpawned()
    {
        base.OnSpawned();
        // A new bounce is made on each spawn. For example, a gap of 0.5 with yGapRatio 1 gives a
        // bounce height base of 0.5.
        EntityHitBounce = new EntityHitBounce(_originYGap * yGapRatio, ScaleController);
        this.transform.eulerAngles = new Vector3(0, 0, this.transform.eulerAngles.z);
    }

    /// <summary>
    /// Calls only the base OnDisable, so _isEnabled is unchanged and IsDead does not change. The
    /// server also makes the entity invincible.
    /// </summary>
    public void EnableUnderworldMode()
    {
        base.OnDisable();
        if (NetworkServer.active) IsInvincible = true;
    }

    /// <summary>
    /// Reverses EnableUnderworldMode: it calls the base OnEnable and, on the server, clears
    /// invincibility.
    /// </summary>
    public void OnFloorReady()
    {
        base.OnEnable();
        if (NetworkServer.active) IsInvincible = false;
    }

    #endregion

    public void OnHealTarget(HealEvent healEvent)
    {
        OnHealTargetEvent?.Invoke(healEvent);
    }

    /// <summary>
    /// Plays the throw on every client. The root moves linearly while the sprite does one jump. For
    /// example, 7.5 units to the left with jumpHeight 0.3 and speed 8 gives height 2.25, duration
    /// 0.9375 s and, when spinning, two turns of 720°.
    /// </summary>
    [ClientRpc]
    private void RpcThrowToPoint(Vector3 targetPosition, float jumpHeight, float throwSpeed, bool isSpin,
        float padding)
    {
        IsGroundedEntity = false;
        // Each client's freeze request is a server command, so the entity stays frozen until a
        // landing callback unfreezes it.
        IsFreeze = true;

        var distance = targetPosition - transform.position;
        var distanceMagnitude = distance.magnitude;
        var zAxisAngle = (360 * ((distance.x) < 0 ? 1f : -1f) * (int)(distanceMagnitude / 3));
                
        var height = distanceMagnitude  * jumpHeight;
        var duration = distanceMagnitude / throwSpeed;

        spriteTransform.localRotation = Quaternion.identity;
        
        // Spin runs only past 2.5 units when isSpin is set; below 3 units the angle would be 0
        // anyway.
        if (distanceMagnitude > 2.5f & isSpin)
            spriteTransform.DORotate(new Vector3(0, 0, zAxisAngle), duration, RotateMode.LocalAxisAdd)
                .SetEase(Ease.OutSine);

        transform.rotation = Quaternion.identity;

        transform.DOMove(targetPosition, duration)
            .SetEase(Ease.Linear);

        // The jump returns the sprite to its resting offset.
        spriteTransform
            .DOLocalJump(SpriteTransformOffset, height, 1, duration)
            .SetEase(Ease.Linear)
            .OnComplete(() =>
            {
                if (!IsDead)
                {
                    NetworkSingleton<EffectManager>.Instance.CreateEffect(PreloadedAssets.DropEffectPrefab,
                        transform.position, Vector2.zero);
                }

                // The guard lets only one of OnComplete and OnKill unfreeze, so the counter drops
                // once per throw.
                if (IsGroundedEntity) return;
                IsGroundedEntity = true;
                IsFreeze = false;

                OnGrounded?.Invoke(targetPosition);
            })
            .OnKill(() =>
            {
                // Covers a jump tween that is killed before it completes, so the entity does not
                // stay frozen and airborne.
                if (IsGroundedEntity) return;
                IsGroundedEntity = true;
                IsFreeze = false;
            });
    }

    /// <summary>
    /// 타겟 대상 객체 가져오기
    /// </summary>
    public ZLinq.ValueEnumerable<ZLinq.Linq.OfType<ZLinq.Linq.FromEnumerable<object>, object, LivingEntity>, LivingEntity> GetAttackTargets()
    {
        // Takes the entities of the AttackTargets types from the EntityManager and keeps only the
        // LivingEntity ones.
        return MonoSingleton<EntityManager>.Instance.GetEntitiesByType(AttackTargets).OfType<LivingEntity>();
    }

    public event Action<AttackEvent, Item> OnTakeDamageByItemEvent;

    /// <summary>
    /// The base version only raises OnTakeDamageByItemEvent; subclasses may override it.
    /// </summary>
    public virtual void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
    {
        OnTakeDamageByItemEvent?.Invoke(attackEvent, item);
    }

    #region EffectEvent

    public event Action<ShieldEvent> OnShieldAmountAddEvent;

    public event Action OnDeadAnimationEndEvent;

    #endregion

    /// <summary>
    /// Completes, rather than stops, every tween on each child transform, so their OnComplete
    /// callbacks run, including the throw's landing.
    /// </summary>
    private void CancelTween()
    {
        foreach (var trm in gameObject.GetComponentsInChildren<Transform>())
        {
            trm.DOComplete();
        }
    }

    public Data.LivingEntity Data
    {
        // Looked up by Id on first read and then cached. The setter replaces the cached record.
        get => _data ??= CyvaVan.Data.Database.Search<Data.LivingEntity>(Id);
        set => _data = value;
    }

    [Command(requiresAuthority = false)]
    private void CmdIncreaseFreezeCounter() => FreezeCounter++;

    [Command(requiresAuthority = false)]
    private void CmdDecreaseFreezeCounter()
    {
        FreezeCounter--;
        // A count below zero is logged and clamped back to 0.
        if (FreezeCounter < 0)
        {
            Debug.LogError("어떤 미친 코드가 FreezeCounter를 0보다 작게 만들었어요!!");
            FreezeCounter = 0;
        }
    }

    /// <summary>
    /// Fills the stats from the entity's data record. Before filling, it removes every modifier on
    /// the existing stats. An Id that is empty or "none" returns early, so IsInitialized is not
    /// set. A missing record is only logged.
    /// </summary>
    private void ApplyEntityStat()
    {
        if (Id == "" || Id.ToLower() == "none") return;

        if (CyvaVan.Data.Database.Search<Data.LivingEntity>(Id) == null)
        {
            Debug.LogError("Can't find LivingEntity Data with Id: " + Id);
        }

        ImmuneStatusEffect = Data.StatusEffect;

        _livingEntityAnimation?.Reset();

        foreach (var stat in Stat.Stats)
        {
            stat.Value.RemoveAllStatModifiers();
        }

        foreach (var statPair in Data.Stats)
        {
            var value = statPair.Value;

            // Adds random error when the data defines a range for the stat. For example, a base of
            // 100 with range 10 lands between 90 and 110.
            if (Data.StatErrorRange != null && Data.StatErrorRange.ContainsKey(statPair.Key))
                value += Random.Range(-Data.StatErrorRange[statPair.Key], Data.StatErrorRange[statPair.Key]);

            Stat.InitStat(statPair.Key, value);
        }

        OnInitStatEvent?.Invoke();

        IsGroundedEntity = true;
        // Marks the entity initialized, after which SetHealth applies health at once instead of
        // storing the ratio.
        IsInitialized = true;
    }

    private ILivingEntityAnimation _livingEntityAnimation;

    // 데미지를 입었을 때 호출
    public OnDamageTakenDelegate OnServerDamageTaken;
    // 서버에서만 호출. 죽는 처리가 다 끝난 후 호출, 다른 클라가 이벤트를 받기 전에 호출 됨.
    public OnDeathDelegate OnServerDeadEvent;
    public OnDeathDelegate OnClientDeadEvent;
    /// <summary>
    /// Takes the attack and the damage left after the shield, and returns the damage actually
    /// applied.
    /// </summary>
    public Func<AttackEvent, float, float> RealDamageModifier;

    private bool _isInvincible = false;

    /// <summary>
    /// Cancels the 10-second death fallback; RpcOnDead on the server sets it back to null.
    /// </summary>
    public CancellationTokenSource DeathTimeoutCts = null;

    /// <summary>
    /// True from DeathProcessing until RpcOnDead runs on the server; the death timeout checks it.
    /// </summary>
    public bool DeadProcessingStarted = false;

    /// <summary>
    /// Set by force kills and OnDestroy, and cleared in OnStartClient.
    /// </summary>
    protected bool IsForceDead = false;

    private bool _isInitialized;

    public delegate void OnDamageTakenDelegate(AttackEvent attackEvent);

    public delegate void OnDeathDelegate(AttackEvent attackEvent);

    private DeadProductionDirector _deadProductionDirector;

    [SerializeField] public bool isFixed;

    private Data.LivingEntity _data = null;

    private float _originYGap;

    private StatModifierAdditive _criticalPercentModifier;

    /// <summary>
    /// Kept equal to _health on every write, so reactive listeners follow health changes.
    /// </summary>
    private readonly ReactiveProperty<float> _healthReactive = new(0f);
    private float _health;
    /// <summary>
    /// Zero means no ratio is pending; SetHealth stores a ratio here before initialization.
    /// </summary>
    private float _pendingHealthRatio;
    
    /// <summary>
    /// Scales _originYGap when OnSpawned builds the hit bounce.
    /// </summary>
    [FormerlySerializedAs("_yGapRatio")] [SerializeField]
    private float yGapRatio = 1f;

    /// <summary>
    /// Cleared in OnDisable and set in OnEnable; false makes IsDead true.
    /// </summary>
    private bool _isEnabled = true;

    /// <summary>
    /// Collects stat changes on the server until OnLastUpdate sends and clears them.
    /// </summary>
    private readonly List<StatSyncData> _statChangedBuffer = new();
    
    private ScaleController _scaleController;
}
