/*
 * Turns game actions into experience motes on the server. Mining ore, delivering ore to an item
 * collector, eating items and healing other players each look up an amount in Database and split
 * it into rank-sized motes through GetExpRanks. Each mote is taken from the network pool and
 * awaited until it is connected. It is then given its rank and popped from its spawn point to a
 * clamped landing spot. Player hooks are attached when the host's instance starts and are kept per
 * player, so OnDestroy can detach them and cancel pending mote setup through the shared lifetime
 * token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using InGameEvent.Item;
using ItemDetector;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using Scripts.Util;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;
using PlayerStats = Data.PlayerStats;

[SingletonLifeTime(LifeTime.Network)]
public class ExpManager : NetworkSingleton<ExpManager>
{
    /// <summary>
    /// Static offset added to every mote's rank value in WaitMote; OnDestroy resets it to 0 so the
    /// next instance starts without it.
    /// </summary>
    public static int AddExpRank = 0;

    private readonly LazyResource<ExpMote> _expMoteResource = "Network/ExpMote";
    /// <summary>
    /// Exp worth of one mote per rank index 0 to 4; GetExpRanks maps these indexes to C, B, A, S
    /// and O.
    /// </summary>
    private readonly int[] _expPerRank = { 2, 4, 8, 16, 32 };
    /// <summary>
    /// Collectors already hooked, so RegisterItemCollector runs once per collector.
    /// </summary>
    private readonly HashSet<ItemCollector> _itemCollectors = new();
    /// <summary>
    /// Handlers are stored per player so the exact delegate can be removed later; a new lambda
    /// would not match.
    /// </summary>
    private readonly Dictionary<Player, EventHandler<ItemEventArgs>> _eatHandlers = new();
    private readonly Dictionary<Player, Action<HealEvent>> _healHandlers = new();

    private CancellationTokenSource _lifetimeCts;
    private bool _isDestroyed = false;
    private CancellationToken LifetimeToken
    {
        get
        {
            // Created on first use; after OnDestroy nulls it, SpawnExp returns early on
            // _isDestroyed before reaching here.
            _lifetimeCts ??= new CancellationTokenSource();
            return _lifetimeCts.Token;
        }
    }

    public event Action OnExpClear;
    
    public void ClearExp()
    {
        OnExpClear?.Invoke();
    }
    
    [Server]
    public void SpawnExp(Vector3 position, ABCRank rank, Player droppedBy, 
                     float spreadRange = 1f, bool useCenterPosition = false)
    {
        // 서버 및 오브젝트 유효성 확인
        if (_isDestroyed || this == null)
            return;
        // Mirror's server flag; motes are spawned and initialized only while a server runs.
        if (!NetworkServer.active)
            return;

        // Pool에서 안전하게 가져오기
        var expMote = NetworkPoolManager.Get(_expMoteResource.Value, position, Quaternion.identity, null);
        
        // 비동기 초기화
        WaitMote(expMote, rank, droppedBy, spreadRange, useCenterPosition, LifetimeToken).Forget();
    }

    /// <summary>
    /// Initializes the pooled mote only after IsConnected turns true, because its RPCs need a
    /// connected object; cancelling the lifetime token ends the wait without initializing.
    /// </summary>
    private async UniTask WaitMote(ExpMote expMote, ABCRank rank, Player droppedBy, float spreadRange,
        bool useCenterPosition, CancellationToken cancellationToken)
    {
        // 대기 중 null 체크
        await UniTask.WaitUntil(() => expMote.IsConnected, PlayerLoopTiming.Update, cancellationToken);
        
        // Unity's null check, which also catches a mote destroyed during the wait.
        if (expMote == null)
            return;
        
        // 서버 상태 재확인
        if (!NetworkServer.active)
            return;

        // AddExpRank is added to the rank's numeric value before converting back, so a global
        // bonus raises every mote.
        expMote.RpcInitialize(RankExtension.GetRank(rank.GetValue() + ExpManager.AddExpRank), droppedBy);

        // Landing spot is the map centre or the mote's own position, plus a random offset within
        // spreadRange, clamped to the world bounds.
        var end = WorldBound.Clamp((useCenterPosition
            ? WorldBound.Center
            : (Vector2)expMote.transform.position) + Random.insideUnitCircle * spreadRange);

        expMote.RpcPopExp(expMote.transform.position, end);
    }

    /// <summary>
    /// 지정한 위치에 경험치 모트를 생성합니다.
    /// 경험치는 여러 개의 모트로 나뉘어 생성됩니다.
    /// </summary>
    /// <param name="position">경험치 모트가 생성될 위치</param>
    /// <param name="dropData">생성할 경험치 드롭 정보</param>
    /// <param name="droppedBy">경험치를 떨어뜨린 플레이어</param>
    /// <param name="spreadRange">모트가 퍼지는 범위</param>
    [Server]
    public void SpawnExp(Vector3 position, ExpDropData dropData, Player droppedBy,
        float spreadRange = 1f)
    {
        if (_isDestroyed || this == null)
            return;
        var (minRank, maxRank, exp) = dropData;

        // C gives -1 from GetFlagPosition, so both indexes are clamped to 0.
        var minRankIndex = Mathf.Max(0, GetFlagPosition(minRank));
        var rankIndex = Mathf.Max(0, GetFlagPosition(maxRank));

        // Greedy split that walks rankIndex down and never back up. With indexes 0 to 2 and exp
        // 11: spawns one index-2 mote (8, exp 3), steps down to index 0, spawns one (2, exp 1),
        // then stops. The leftover 1 is below the smallest mote and is dropped.
        while (exp >= _expPerRank[minRankIndex])
        {
            var maxExpPerRank = _expPerRank[rankIndex];
            var count = Mathf.Min(exp, maxExpPerRank);

            // Above the minimum rank, a remainder too small for the current mote moves down one
            // rank instead of spawning.
            if (rankIndex > minRankIndex && exp < maxExpPerRank)
            {
                rankIndex--;
                continue;
            }

            exp -= count;
            SpawnExp(position, rankIndex.GetRank(), droppedBy, spreadRange, false);
        }
    }

    /// <summary>
    /// Returns the bit position of a power-of-two rank value, e.g. a value of 8 gives 3; C is
    /// special-cased to -1.
    /// </summary>
    public static int GetFlagPosition(ABCRank value)
    {
        // 0이면 C 등급 (2^0 = 1)
        if (value == ABCRank.C)
            return -1;

        // 2^n 값을 n으로 변환
        // Math.Log2 대신 Log(2) 사용
        var n = Mathf.Log((int)value, 2f);

        return (int)n;
    }

    /// <summary>
    /// Splits exp into motes from the largest rank down. For example, exp 10 skips 32 and 16,
    /// yields A (8) and then C (2). Exp 0 yields nothing, and a remainder under 2 ends the sequence
    /// unpaid.
    /// </summary>
    private IEnumerable<ABCRank> GetExpRanks(int exp)
    {
        var rank = 4;
        var expPerRank = _expPerRank[rank];

        // The loop keeps running with exp at 0 while rank is above 0, only stepping the rank down
        // until it reaches 0.
        while (exp > 0 || rank > 0)
        {
            if (exp < expPerRank)
            {
                rank--;

                // Past rank 0 the rest is below the smallest mote's worth and pays nothing.
                if (rank < 0)
                    yield break;

                expPerRank = _expPerRank[rank];
                continue;
            }

            var result = rank switch
            {
                0 => ABCRank.C,
                1 => ABCRank.B,
                2 => ABCRank.A,
                3 => ABCRank.S,
                4 => ABCRank.O,
                _ => throw new ArgumentOutOfRangeException()
            };

            yield return result;
            exp -= expPerRank;
        }
    }
    
    public override void OnStartClient()
    {
        // Runs only on the host, where NetworkServer is active; pure clients register nothing.
        if (!NetworkServer.active)
            return;
        
        // Removing before adding keeps a restarted client from subscribing twice; existing players
        // are then registered directly.
        PlayerManager.OnPlayerAdded -= RegisterPlayerEvents;
        PlayerManager.OnPlayerAdded += RegisterPlayerEvents;
        PlayerManager.Players.ForEach(RegisterPlayerEvents);
    }

    private void RegisterPlayerEvents(PlayerObjectController obj)
    {
        var player = obj.Player;
        
        // Mine and pay hooks are global, not per player; they run again for each player, and their
        // remove-then-add or Contains guards keep a single registration.
        RegisterMineEvent();
        RegisterPayEvent();
        RegisterHealEvent(player);
        RegisterEatEvent(player);
    }

    private void RegisterPayEvent()
    {
        ItemCollector.OnItemCollectorAdded -= RegisterItemCollector;
        ItemCollector.OnItemCollectorAdded += RegisterItemCollector;
        ItemCollector.ItemCollectors.ForEach(RegisterItemCollector);
    }

    private void RegisterItemCollector(ItemCollector itemCollector)
    {
        if (_itemCollectors.Contains(itemCollector))
            return;
        
        // The Pay amount is looked up once per collector and captured by the local handler.
        var payExp = Database.Search<PlayerStats.XpAmount>("Pay");
        itemCollector.OnItemCollect -= OnItemCollect;
        itemCollector.OnItemCollect += OnItemCollect;
        _itemCollectors.Add(itemCollector);

        return;

        void OnItemCollect(Item item)
        {
            // Collectors with isGainExp off pay nothing.
            if (!itemCollector.isGainExp)
                return;

            if (item.Data.Id == "Item_OreItem")
                foreach (var player in PlayerManager.Players.Select(x => x.Player))
                {
                    // Pays only the player whose entity last held the ore, at that player's
                    // position, and adds 1 to their resource score.
                    if (item.PrevHolder == null || item.PrevHolder.CurrentEntity != player)
                        continue;

                    foreach (var rank in GetExpRanks((int)payExp.Amount))
                        SpawnExp(player.transform.position, rank, player, 0.5f);

                    GameStatistic.AddScore(player, StatisticType.Resource, 1);
                }
        }
    }

    private void UnregisterItemCollector(ItemCollector itemCollector)
    {
        // Collectors not in the set are ignored, so repeated calls do nothing extra.
        if (!_itemCollectors.Contains(itemCollector))
            return;
        
        itemCollector.OnItemCollect -= _ => {};
        _itemCollectors.Remove(itemCollector);
    }

    private void RegisterMineEvent()
    {
        OreItem.DropHandleProcessor.Remove(Handler);
        OreItem.DropHandleProcessor.Add(Handler);
    }

    private void Handler(Entity oreItem, AttackEvent attackEvent, Action<Entity, AttackEvent> next)
    {
        // The attacker may not be a Player; the cast then gives null and the motes carry no
        // droppedBy.
        var player = attackEvent.attacker as Player;
        var mineExp = Database.Search<PlayerStats.XpAmount>("Mine");
        var amount = (int)mineExp.Amount;
        
        foreach (var rank in GetExpRanks(amount))
            SpawnExp(oreItem.transform.position, rank, player);

        // Hands the ore and attack on to the rest of the DropHandleProcessor chain; without this
        // call, later handlers would not run.
        next(oreItem, attackEvent);
    }

    private void RegisterEatEvent(Player player)
    {
        if (player == null || player.ItemHolder == null)
            return;

        // The Eat amount is read once here and captured by the handler.
        var eatExp = Database.Search<PlayerStats.XpAmount>("Eat");

        // 기존 핸들러 제거 (중복 등록 방지)
        if (_eatHandlers.TryGetValue(player, out var oldHandler))
        {
            player.ItemHolder.OnEatEvent -= oldHandler;
        }

        EventHandler<ItemEventArgs> handler = (sender, e) =>
        {
            // 정적 참조 체크
            if (_isDestroyed || this == null)
                return;
                
            // 서버 상태 재확인
            if (!NetworkServer.active)
                return;
                
            // 플레이어 null 체크
            if (player == null)
                return;

            var amount = (int)eatExp.Amount;
            // With Eat amount 4, a weapon gives 12, which GetExpRanks splits into A (8) and B (4).
            if (e.Item.Data.Type.HasAnyFlag(ItemType.Weapon))
                amount *= 3; // 무기를 먹으면 더 많은 경험치 획득

            foreach (var rank in GetExpRanks(amount))
                SpawnExp(player.transform.position, rank, player, 0.5f);
        };

        // 핸들러 저장 후 등록
        _eatHandlers[player] = handler;
        player.ItemHolder.OnEatEvent += handler;
    }

    private void UnregisterEatEvent(Player player)
    {
        if (player == null) 
            return;

        if (_eatHandlers.TryGetValue(player, out var handler))
        {
            if (player.ItemHolder != null)
                player.ItemHolder.OnEatEvent -= handler;
            _eatHandlers.Remove(player);
        }
    }

    private void RegisterHealEvent(Player player)
    {
        var healExp = Database.Search<PlayerStats.XpAmount>("HealOther");

        // Running heal total, captured by OnHealTarget and kept per registration; re-registering
        // starts it again at 0.
        float healAmount = 0;
        
        if (_healHandlers.ContainsKey(player))
        {
            player.OnHealTargetEvent -= _healHandlers[player];
            _healHandlers[player] = OnHealTarget;
        }
        else
            _healHandlers.Add(player, OnHealTarget);
        
        player.OnHealTargetEvent += OnHealTarget;
        return;

        void OnHealTarget(HealEvent e)
        {
            // Self-heals earn nothing.
            if (e.Target == player)
                return;

            healAmount += e.HealAmount;

            // Each full Factor of healing pays one Amount, and the remainder carries over. With
            // Factor 50, heals of 30 and 40 reach 70, pay once, and leave 20.
            while (healAmount >= healExp.Factor)
            {
                healAmount -= healExp.Factor;

                var exp = (int)healExp.Amount;
                foreach (var rank in GetExpRanks(exp))
                    SpawnExp(player.transform.position, rank, player, 0.5f);
            }
        }
    }

    private void UnregisterHealEvent(Player player)
    {
        if (!_healHandlers.TryGetValue(player, out var handler)) return;
        player.OnHealTargetEvent -= handler;
        _healHandlers.Remove(player);
    }

    /// <summary>
    /// Sets _isDestroyed first so running handlers and SpawnExp return early. It then cancels
    /// pending WaitMote calls and detaches every hook. Collections are copied to arrays before
    /// looping, since UnregisterItemCollector removes from the set it is iterating.
    /// </summary>
    protected override void OnDestroy()
    {
        _isDestroyed = true;
        
        // CancellationTokenSource 정리
        try
        {
            // Exceptions from Cancel or Dispose are swallowed so the cleanup below still runs.
            _lifetimeCts?.Cancel();
            _lifetimeCts?.Dispose();
        }
        catch { }
        _lifetimeCts = null;
        
        base.OnDestroy();

        // AddExpRank is static and would otherwise outlive this instance.
        AddExpRank = 0;
        
        // 이벤트 핸들러 해제
        PlayerManager.OnPlayerAdded -= RegisterPlayerEvents;
        ItemCollector.OnItemCollectorAdded -= RegisterItemCollector;
        OreItem.DropHandleProcessor.Remove(Handler);

        // ItemCollector 이벤트 해제
        foreach (var collector in _itemCollectors.AsValueEnumerable().ToArray())
            UnregisterItemCollector(collector);
        _itemCollectors.Clear();

        // 핸들러들 해제
        foreach (var (player, handler) in _eatHandlers.AsValueEnumerable().ToArray())
        {
            if (player != null && player.ItemHolder != null)
                player.ItemHolder.OnEatEvent -= handler;
        }
        _eatHandlers.Clear();

        foreach (var (player, handler) in _healHandlers.AsValueEnumerable().ToArray())
        {
            if (player != null)
                player.OnHealTargetEvent -= handler;
        }
        _healHandlers.Clear();

        // Drops all OnExpClear subscribers along with the instance.
        OnExpClear = null;
    }

    public override bool Weaved()
    {
        return true;
    }
}
