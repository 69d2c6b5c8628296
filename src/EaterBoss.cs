using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Items;
using CyvaVan.Util;
using KBtime;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class EaterBoss : BossBase
{
    private static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
    public static readonly string SmallFoodItemID = "Item_EaterJelly_Small";

    [SerializeField]
    private float _immuneTextCooldownSec = 1f;

    [SerializeField]
    private float _splitEffectScale = 1f;

    [SerializeField]
    private float _destructRatio = 0.4f;

    private float _destruct = 1f;
    public bool IsNewlySpawned = true;

    [SerializeField]
    private int _weaponDropHitCount = 20;

    [SerializeField]
    private float _damageTickDuration = 0.1f;

    [SerializeField]
    private float _tickDamage = 1f;

    public bool IsGrounded = true;

    private Dictionary<Player, CancellationTokenSource> _drainTasks = new Dictionary<Player, CancellationTokenSource>();
    private List<Item> _eatenItems = new List<Item>();
    private EaterBossStomach _eaterBossStomach;

    [SerializeField]
    private ItemHolderEntitySpawner _itemHolderEntitySpawner;

    private bool _immuneTextOnCooldown;

    [SerializeField]
    private LineRenderer _lineRenderer;

    [SerializeField]
    private SpriteRenderer _tongueEndSprite;

    [SerializeField]
    private Transform _scaleTransform;

    private readonly LazyAddressable<GameObject> _eaterSplitEffect = new ("EaterSplitEffect");

    public LineRenderer TongueLineRenderer => _lineRenderer;
    public SpriteRenderer TongueEndSprite => _tongueEndSprite;

    public Vector3 SpawnDirection;

    public void RandomDestruct()
    {
        _destruct = UnityEngine.Random.value;
    }

    public bool CanDestruct()
    {
        if (IsMad && _destruct != 1f)
            return true;

        return _destruct < _destructRatio;
    }

    public ItemHolderEntitySpawner ItemHolderEntitySpawner => _itemHolderEntitySpawner;

    public float BossScale => _scaleTransform ? _scaleTransform.transform.localScale.x : 1f;

    private int _currentHitCount;
    private SpringCollector[] _springCollectors;

    [SerializeField]
    private Dictionary<Player, PlayerSkinColorController.TweenReference> _tweenReferences;

    public bool IsMergedBoss;
    private bool _isAlreadyWait;
    public bool IsMad = false;

    public bool IsHoldingPlayer => _drainTasks.Count > 0;

    protected override void Awake()
    {
        base.Awake();
        _springCollectors = GetComponentsInChildren<SpringCollector>();
        _eaterBossStomach = GetComponentInChildren<EaterBossStomach>();
        CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
    }

    private async UniTask DrainAsync(Player player, CancellationTokenSource cancellationTokenSource)
    {
        if (!NetworkServer.active)
            return;

        _drainTasks[player] = cancellationTokenSource;
        if (cancellationTokenSource == null)
            return;

        while (!cancellationTokenSource.IsCancellationRequested)
        {
            await UniTask.WaitForSeconds(_damageTickDuration, cancellationToken: cancellationTokenSource.Token);
            AttackEvent attackEvent = GetAttackEvent(Vector3.zero, 1f).Build();
            attackEvent.damage = _tickDamage;
            player.TakeDamage(attackEvent);
        }
    }

    protected override void TriggerAwakening()
    {
        base.TriggerAwakening();
        CurrentEntity.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, 3f));
    }

    private void StopDrain(Player player)
    {
        if (!_drainTasks.TryGetValue(player, out CancellationTokenSource cancellationTokenSource))
            return;

        cancellationTokenSource.Cancel();
        _drainTasks.Remove(player);
    }

    private void OnTakeDamage(AttackEvent attackEvent)
    {
        RpcAddForceAll(attackEvent.direction * 2f, attackEvent.position, (int)attackEvent.damage);

        _currentHitCount++;
        if (_currentHitCount >= _weaponDropHitCount)
        {
            _currentHitCount = 0;
            var holdingItems = _itemHolderEntitySpawner.GetHoldingItems();
            foreach (var holdingItem in holdingItems)
            {
                if (holdingItem == null || holdingItem.isPlayerItem)
                    continue;
                
                holdingItem.ThrowTo(transform.position + (Vector3)Random.insideUnitCircle * 5f);
            }
        }
    }

    [ClientRpc]
    private void RpcAddForceAll(Vector3 force, Vector3 position, int damage)
    {
        foreach (var springCollector in _springCollectors)
        {
            springCollector.AddForceAll(force * BossScale, position);
        }
    }

    [Server]
    private async UniTask StartLightningImmuneTextCooldown()
    {
        try
        {
            await UniTask.WaitForSeconds(_immuneTextCooldownSec, cancellationToken: LifetimeCancellationToken);
        }
        finally
        {
            _immuneTextOnCooldown = false;
        }
    }

    public void EatFood(Item item)
    {
        if (item.id == "Item_Tomb" || item.id == SmallFoodItemID)
            return;

        if (_eatenItems.Contains(item))
            return;

        var holderEntity = GetHolderEntity(item);
        if (holderEntity == null)
            return;

        if (CurrentEntity.IsInvincible)
            return;

        _eatenItems.Add(item);
        Eat(holderEntity);
    }

    [ClientRpc]
    private void RpcEat(ItemHolderEntity itemHolderEntity)
    {
        _eaterBossStomach.AddFoodHoldParent(itemHolderEntity.ItemHolder.HoldParent);
        itemHolderEntity.ItemHolder.OnClientUnHoldEvent += OnClientUnHoldEvent;
    }
    
    public void Eat(ItemHolderEntity itemHolderEntity)
    {
        if (itemHolderEntity.ItemHolder.HoldingItem != null)
        {
            if (itemHolderEntity.ItemHolder.HoldingItem.id == "Item_Tomb" || itemHolderEntity.ItemHolder.HoldingItem.id == SmallFoodItemID)
                return;
        }
        RpcEat(itemHolderEntity);
        CmdCheckEat(itemHolderEntity);
    }

    [Command(requiresAuthority = false)]
    private void CmdCheckEat(ItemHolderEntity itemHolderEntity)
    {
        if (!IsHeldBySpawner(itemHolderEntity))
            return;

        RpcCheckEat(itemHolderEntity);
    }

    private bool IsHeldBySpawner(ItemHolderEntity itemHolderEntity)
    {
        if (itemHolderEntity == null || ItemHolderEntitySpawner == null)
            return false;

        var item = itemHolderEntity.ItemHolder.HoldingItem;
        if (item == null)
            return false;

        foreach (var holdingItem in ItemHolderEntitySpawner.GetHoldingItems())
        {
            if (holdingItem == item)
                return true;
        }

        return false;
    }

    [ClientRpc]
    private void RpcCheckEat(ItemHolderEntity itemHolderEntity)
    {
        if (!NetworkServer.active)
            return;

        var item = itemHolderEntity.ItemHolder.HoldingItem;
        if (item == null)
            return;

        item.OnRemoveBeingHoldEvent += OnHoldingItemRemoved;
        if (item.isPlayerItem)
        {
            var player = item.GetComponent<Player>();
            player.Stat.AttackSpeed.AddStatModifier(new StatModifierFix(this, 0.4f));
            ServerEatPlayer(player);
        }
    }

    public ItemHolderEntity GetHolderEntity(Item item)
    {
        if (item.IsHeld)
            return null;

        if (item.IgnorePush)
            return null;

        if (ItemHolderEntitySpawner == null)
            return null;

        var itemHolderEntity = ItemHolderEntitySpawner.GetHolder();
        if (itemHolderEntity == null)
            return null;

        itemHolderEntity.ItemHolder.NetworkfixHoldingItem = true;
        itemHolderEntity.ItemHolderController.PickUpItem(item);
        return itemHolderEntity;
    }

    private void OnClientUnHoldEvent(object sender, ItemEventArgs e)
    {
        if (e.ItemHolder == null)
            return;

        e.ItemHolder.OnClientUnHoldEvent -= OnClientUnHoldEvent;
        UnHold(e);
    }

    private void OnHoldingItemRemoved(object sender, ItemEventArgs e)
    {
        if (e.ItemHolder == null)
            return;

        e.ItemHolder.OnRemoveBeingHoldEvent -= OnHoldingItemRemoved;
        UnHold(e);
    }

    private void UnHold(ItemEventArgs e)
    {
        if (e.Item == null)
            return;

        _eatenItems.Remove(e.Item);
        Item item = e.Item;
        if (item != null && item.isPlayerItem)
        {
            Player player = item.GetComponent<Player>();
            player.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
            if (NetworkServer.active)
                StopDrain(player);

            ClientSetPlayerUnEaten(player);
        }

        if (e.ItemHolder == null)
            return;

        _eaterBossStomach.RemoveFoodHoldParent(e.ItemHolder.HoldParent);
    }

    [Server]
    public void ServerEatPlayer(Player player)
    {
        if (IsDrainingPlayer(player))
            return;

        DrainAsync(player, new()).Forget();
        RpcEatPlayer(player);
    }

    [ClientRpc]
    private void RpcEatPlayer(Player player)
    {
        ClientSetPlayerEaten(player);
    }

    public void SetPlayerUnEaten(Player player)
    {
        StopDrain(player);
        RpcSetPlayerUnEaten(player);
    }

    [ClientRpc]
    public void RpcSetPlayerUnEaten(Player player)
    {
        ClientSetPlayerUnEaten(player);
    }

    public void ClientSetPlayerUnEaten(Player player)
    {
        if (player == null)
            return;

        if (_tweenReferences != null && _tweenReferences.TryGetValue(player, out var oldTween))
        {
            oldTween.Kill();
            _tweenReferences.Remove(player);
        }

        player.State.RemoveStateCondition(PlayerState.Eaten);
    }

    public bool IsDrainingPlayer(Player player)
    {
        return _drainTasks.ContainsKey(player);
    }

    private void ClientSetPlayerEaten(Player player)
    {
        if (player == null)
            return;

        Color color = new Color(0.15f, 0.47f, 0.09f);
        if (_tweenReferences != null && _tweenReferences.TryGetValue(player, out var oldTween))
        {
            oldTween.Kill();
            _tweenReferences.Remove(player);
        }

        if (_tweenReferences == null)
            _tweenReferences = new();

        _tweenReferences.Add(player, player.PlayerObjectController.PlayerSkinColorController.SetSkinColor(color, .1f, Ease.Linear, 6));
        player.State.AddStateCondition(PlayerState.Eaten);
    }

    public override void OnSpawned()
    {
        IsMergedBoss = false;
        _isAlreadyWait = false;
        IsMad = false;
        _currentHitCount = 0;
        _destruct = 1f;
        base.OnSpawned();
        foreach (var springCollector in _springCollectors)
        {
            springCollector.ResetAll();
        }
    }

    public override void OnDead(AttackEvent attackEvent)
    {
        RpcPlaySplitEffect();
        base.OnDead(attackEvent);
        foreach (var kvp in _drainTasks)
        {
            RpcSetPlayerUnEaten(kvp.Key);
            kvp.Value.Cancel();
        }
        _drainTasks.Clear();
    }

    public void SetAttackSpeed(float attackSpeed)
    {
        CurrentEntity.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
        CurrentEntity.Stat.AttackSpeed.AddStatModifier(new StatModifierFix(this, attackSpeed));
        BossAnimator.SetFloat(AttackSpeedHash, attackSpeed);
    }

    public void DamageToHoldingItems(AttackEvent attackEvent)
    {
        var items = ItemHolderEntitySpawner.GetHoldingItems();
        foreach (var item in items)
        {
            if (!item.isPlayerItem)
                continue;

            if (item.GetComponent<LivingEntity>() is not { } player)
                continue;

            player.TakeDamage(attackEvent);
        }
    }

    [ClientRpc]
    private void RpcPlaySplitEffect()
    {
        var effect = EffectManager.Instance.CreateEffect(_eaterSplitEffect, CurrentEntity.CenterPos);
        effect.transform.localScale = Vector3.one * _splitEffectScale;
    }

    protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        base.OnSkillEnd(bossSkillHolder);
        if (bossSkillHolder is BossSkillDoNoting)
        {
            _isAlreadyWait = true;
        }
    }

    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        if (IsMergedBoss && !_isAlreadyWait)
        {
            if (skillHolder is BossSkillDoNoting)
                return true;

            return false;
        }

        if (skillHolder is BossSkillDoNoting)
            return false;

        if (skillHolder is BossSkill_SelfDestruct selfDestruct && selfDestruct.Data.Id == "BossSkill_StrongSelfDestruct_260")
            return false;

        return base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);
    }
}
