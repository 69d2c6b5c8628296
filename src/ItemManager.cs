/*
 * Keeps a static registry of live items, moves them each frame, and spreads, drops and throws
 * reward items across the network. Register and Unregister keep the item list, set, id lookup and
 * snapshot list in step. Update snapshots every item into that snapshot list and passes it to
 * ItemManagerBurst.UpdateItems. Moved items are repositioned locally, and the server then sends
 * their positions to clients in batches and throws grounded, out-of-bound items back inside. The
 * spawning helpers run server-side, often through the host-only commands, and spread items over
 * time with UniTask delays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Cysharp.Threading.Tasks;
using Data;
using Data.Items;
using CyvaVan.Data;
using Lean.Pool;
using Mirror;
using R3;
using Tutorials;
using Data.Traits;
using NaughtyAttributes;
using Traits;
using UnityEngine;
using UnityEngine.SceneManagement;
using Image = UnityEngine.UI.Image;
using Random = UnityEngine.Random;
using ZLinq;

/// <summary>
/// Network-lifetime singleton; its collections are static, so they outlive the instance and are
/// emptied only when a scene unloads.
/// </summary>
[SingletonLifeTime(LifeTime.Network)]
public class ItemManager : NetworkSingleton<ItemManager>
{
    [SerializeField] private LayerMask worldBoundLayerMask;
    /// <summary>
    /// Reads through Instance, so it needs a live singleton.
    /// </summary>
    public static LayerMask WorldBoundLayerMask => Instance.worldBoundLayerMask;
    
    protected override void Awake()
    {
        base.Awake();
        // The handler is static, so unsubscribing in OnDestroy keeps a destroyed instance from
        // leaving it subscribed.
        SceneManager.sceneUnloaded += OnSceneUnloaded;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        SceneManager.sceneUnloaded -= OnSceneUnloaded;
    }

    /// <summary>
    /// Kept beside Items so IsRegistered and Unregister's guard are set lookups rather than list
    /// scans.
    /// </summary>
    private static readonly HashSet<Item> ManagedItems = new();
    public static List<Item> Items { get; } = new();
    /// <summary>
    /// Keyed by Unity instance ID, which is the ItemId carried in each ItemInfo, so CheckOutOfBound
    /// can map snapshots back to items.
    /// </summary>
    private static readonly Dictionary<int, Item> ItemDictionary = new();
    /// <summary>
    /// Index-aligned with Items; UpdateItemInfos rebuilds it after every Register and Unregister so
    /// Update can overwrite it by index.
    /// </summary>
    private static readonly List<ItemInfo> ItemInfos = new();

    public static event Action<Item> OnItemRegistered;
    public static event Action<Item> OnItemUnregistered;

    /// <summary>
    /// Reused buffers for the server's outgoing position batches, cleared at the start of each
    /// pass.
    /// </summary>
    private readonly List<Item> _needUpdateItems = new List<Item>();
    private readonly List<Vector2> _needUpdatePositions = new List<Vector2>();

    private void Update()
    {
        // Nothing is simulated until a local player exists, on host and client alike.
        if (!NetworkClient.localPlayer)
            return;
        
        for (int i = 0; i < Items.Count; i++)
        {
            // Refreshes each snapshot in place; this relies on ItemInfos having exactly
            // Items.Count entries.
            ItemInfos[i] = ConvertToItemInfo(Items[i]);
        }

        Span<ItemInfo> updatedItems = ItemManagerBurst.UpdateItems(ItemInfos);
        _needUpdateItems.Clear();
        _needUpdatePositions.Clear();
        for (int i = 0; i < Items.Count; i++)
        {
            Item item = Items[i];

            // ConvertToItemInfo sets PreviousPosition equal to Position, so a difference here
            // means the burst update moved the item.
            if (updatedItems[i].PreviousPosition != updatedItems[i].Position)
            {
                _needUpdateItems.Add(item);
                _needUpdatePositions.Add(updatedItems[i].Position);

                item.transform.position = updatedItems[i].Position;
            }
        }

        if (!NetworkServer.active)
            return;
        
        // Positions go out in batches of up to 50, so 120 moved items become three RPCs of 50, 50
        // and 20.
        for (int i = 0; i < _needUpdateItems.Count; i += 50)
        {
            List<Item> sublist = _needUpdateItems.Skip(i).Take(50).ToList();
            List<Vector2> positionSublist = _needUpdatePositions.Skip(i).Take(50).ToList();
            RpcUpdateItemPosition(sublist, positionSublist);
        }

        // Only the server reaches here, so bound correction runs only on the server.
        CheckOutOfBound(updatedItems);
    }

    /// <summary>
    /// Drops every registered item when any scene unloads, because the static collections would
    /// otherwise keep references to destroyed objects.
    /// </summary>
    private static void OnSceneUnloaded(Scene scene)
    {
        Items.Clear();
        ItemInfos.Clear();
        ManagedItems.Clear();
        ItemDictionary.Clear();
    }

    /// <summary>
    /// Lazy iterator: it reads Items while enumerated, so Register or Unregister during the loop
    /// invalidates the List enumerator.
    /// </summary>
    public static IEnumerable<Item> BoxCastAll(Vector2 center, Vector2 size)
    {
        foreach (var item in Items)
        {
            // Each item's collision range widens the half-extents; a 2×4 box with range 0.5 gives
            // half-width 1.5 and half-height 2.5.
            float width = size.x / 2f + item.Data.Interaction.CollisionRange;
            float height = size.y / 2f + item.Data.Interaction.CollisionRange;

            // Tests the sprite transform's position, not the root transform, with strict bounds,
            // so items exactly on the edge are excluded.
            if (item.itemSpriteTransform.position.x > center.x - width &&
                item.itemSpriteTransform.position.x < center.x + width &&
                item.itemSpriteTransform.position.y > center.y - height &&
                item.itemSpriteTransform.position.y < center.y + height)
            {
                yield return item;
            }
        }
    }

    /// <summary>
    /// Items without a network identity or with netId 0 get an id-only snapshot; the others carry
    /// their physics state, with previous and current position both set to the transform position.
    /// </summary>
    private static ItemInfo ConvertToItemInfo(Item item) =>
        item.netIdentity != null && item.netId != 0
            ? new ItemInfo(
                itemId: item.GetInstanceID(),
                isPhysicsControlled: true,
                position: item.transform.position,
                previousPosition: item.transform.position,
                isHoveredCache: item.IsHoveredCache,
                isPlayerItem: item.isPlayerItem,
                isOwnedEntity: item.isOwned,
                ignore: item.IgnorePush,
                collisionRange: item.Data.Interaction.CollisionRange,
                isPushable: item.Data.Interaction.IsPushable,
                weight: item.Data.Weight,
                isActive: item.gameObject.activeInHierarchy
            )
            : new ItemInfo(itemId: item.GetInstanceID());

    /// <summary>
    /// Runs over every snapshot, but only those outside WorldBound are considered.
    /// </summary>
    private static void CheckOutOfBound(Span<ItemInfo> updatedItems)
    {
        foreach (ItemInfo itemInfo in updatedItems)
        {
            if (WorldBound.IsIn(itemInfo.Position)) continue;

            Item item = ItemDictionary[itemInfo.ItemId];
            // Only grounded items flagged as bounded are pushed back, so items still in flight are
            // left alone.
            if (!item.isItemBounded || !item || !item.IsGrounded) continue;

            if (item.isPlayerItem)
            {
                Player player = item.GetComponent<Player>();
                // Player items are corrected only while alive and actively moving.
                if (player.IsDead || !player.Move.ActiveMove) continue;
            }

            // Unit direction from the item toward the nearest in-bound point.
            Vector2 offset = (WorldBound.Clamp(itemInfo.Position) - itemInfo.Position).normalized;
            if (offset == Vector2.zero) return;

            item.PrevHolder = null;
            // Lands 1.5 units inside the clamped point, with height 0.5 and speed 6, and clears
            // PrevHolder first.
            item.ThrowToPoint(WorldBound.Clamp(itemInfo.Position) + offset * 1.5f, 0.5f, 6f, false);
        }
    }

    /// <summary>
    /// Rebuilds the whole snapshot list in Items order, at O(n) per call.
    /// </summary>
    private static void UpdateItemInfos()
    {
        ItemInfos.Clear();
        foreach (var item in Items)
        {
            ItemInfos.Add(ConvertToItemInfo(item));
        }
    }

    public static List<Item> GetItemsInRange(Vector2 position, float range)
    {
        List<Item> result = new List<Item>();
        foreach (var item in Items)
        {
            Vector2 distance = (Vector2)item.transform.position - position;
            // Doubling the vertical offset makes the area an ellipse with half the vertical reach:
            // with range 2, an item 1 unit above counts (4 <= 4) but one 1.1 above does not.
            distance.y *= 2f;
            if (distance.sqrMagnitude <= range * range)
            {
                result.Add(item);
            }
        }

        return result;
    }


    /// <summary>
    /// Sent on the unreliable channel, so a lost batch is only corrected by a later movement.
    /// </summary>
    [ClientRpc(channel = Channels.Unreliable)]
    private void RpcUpdateItemPosition(List<Item> items, List<Vector2> positions)
    {
        // The host already applied these positions in Update.
        if (NetworkServer.active) return;

        if (items.Count != positions.Count) return;

        for (int i = 0; i < items.Count; i++)
        {
            Item item = items[i];
            // Skips destroyed or unavailable items, items that ignore pushes, and the local
            // player's own object, which keeps its locally driven position.
            if (!item || item.IgnorePush || item.IsAvailable == false ||
                item.gameObject == NetworkClient.localPlayer.gameObject)
                continue;

            item.transform.position = positions[i];
        }
    }

    public static bool IsRegistered(Item item)
    {
        return ManagedItems.Contains(item);
    }

    public static event Action<LivingEntity, Item, Vector2> OnKickItemEvent;

    /// <summary>
    /// Only raises OnKickItemEvent; the force is applied by subscribers, if any.
    /// </summary>
    public static void OnKick(LivingEntity livingEntity, Item item, Vector2 force)
    {
        OnKickItemEvent?.Invoke(livingEntity, item, force);
    }

    [Server]
    public void DropReward(RewardBox rewardBox, Vector2 point, IEnumerable<RewordItem> rewordItems, ExpDropData expDropData)
    {
        // Outside a server the call logs a warning and does nothing.
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ItemManager::DropReward(RewardBox,UnityEngine.Vector2,System.Collections.Generic.IEnumerable`1<Tutorials.RewordItem>,ExpDropData)' called when server was not active");
            return;
        }
        // Spawning the chest is left to the RewardBox.
        rewardBox.SpawnRewardChest(point, rewordItems, expDropData);
    }
    
    [Server]
    public void DropReward(RewardBox rewardBox, Vector2 point, Vector2 pointTo, IEnumerable<RewordItem> rewordItems, ExpDropData expDropData)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ItemManager::DropReward(RewardBox,UnityEngine.Vector2,UnityEngine.Vector2,System.Collections.Generic.IEnumerable`1<Tutorials.RewordItem>,ExpDropData)' called when server was not active");
            return;
        }
        // Same as the other overload, but also passes the destination point to the chest spawn.
        rewardBox.SpawnRewardChest(point, pointTo, rewordItems, expDropData);
    }

    [Command(requiresAuthority = false)]
    public void CmdDropQuestReword(RewordItem[] getRewordItems, Vector2 point, NetworkConnectionToClient sender = null)
    {
        // Rewards are the server's to give; a remote client's call is refused.
        if (sender != NetworkServer.localConnection)
            return;
        // Spawns the chest data found under this key and hands it the rewards through its
        // QuestRewardChestItemEvent.
        Item item = Database.Search<Data.Items.Item>("Item_RewardBox").Spawn(point);
        var questRewardChest = item.GetComponent<QuestRewardChestItemEvent>();
        questRewardChest.SetRewordItems(getRewordItems);
    }

    [Command(requiresAuthority = false)]
    public void CmdDropBossReword(RewordItem[] getRewordItems, Vector2 point, ExpDropData expDropData, NetworkConnectionToClient sender = null)
    {
        // Rewards are the server's to give; a remote client's call is refused.
        if (sender != NetworkServer.localConnection)
            return;
        Item item = Database.Search<Data.Items.Item>("Item_BossRewardBox").Spawn(point);
        // Gives the boss chest a short toss within 0.3 units of its spawn point, at height 2 and
        // speed 1.5.
        item.ThrowToPoint(item.transform.position + (Vector3)Random.insideUnitCircle * 0.3f, 2f, 1.5f);
        var rewardChest = item.GetComponent<RewardChestItemEvent>();
        rewardChest.SetRewordItems(getRewordItems, expDropData);
    }

    [Server]
    public void SpreadItem(Vector3 spawnPos, List<Data.Items.Item> itemDatas, float range = 1f)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ItemManager::SpreadItem(UnityEngine.Vector3,System.Collections.Generic.List`1<Data.Items.Item>,System.Single)' called when server was not active");
            return;
        }

        // Shuffles the caller's list in place, then starts the spread without awaiting it, so this
        // returns before any item is thrown.
        itemDatas.Shuffle();
        SpreadAsync(spawnPos, itemDatas, range).Forget();
    }
    [Server]
    public void SpreadItem(Vector3 spawnPos, List<RewordItem> rewordItems, float range = 1f)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ItemManager::SpreadItem(UnityEngine.Vector3,System.Collections.Generic.List`1<Tutorials.RewordItem>,System.Single)' called when server was not active");
            return;
        }

        rewordItems.Shuffle();
        SpreadAsync(spawnPos, rewordItems, range).Forget();
    }

    [Server]
    public void SpreadItem(Vector3 spawnPos, List<RewordItem> rewordItems, Data.Rank traitRank, float range = 1f, bool isOwnedTrait = false)
    {
        if (!NetworkServer.active)
        {
            Debug.LogWarning("[Server] function 'System.Void ItemManager::SpreadItem(UnityEngine.Vector3,System.Collections.Generic.List`1<Tutorials.RewordItem>,Data.Rank,System.Single,System.Boolean)' called when server was not active");
            return;
        }

        rewordItems.Shuffle();
        SpreadAsync(spawnPos, rewordItems, range, traitRank, isOwnedTrait).Forget();
    }

    private static async UniTask SpreadAsync(Vector3 spawnPos, List<Data.Items.Item> itemDatas, float range)
    {
        // Iterates a copy, so later changes to the caller's list during the delays do not affect
        // this spread.
        foreach (var itemData in itemDatas.ToArray())
        {
            var spreadItem = itemData.Spawn(spawnPos);
            // Each item lands between 0.75 and 1.5 times the range away, in a random direction.
            Vector2 offset = range * Random.Range(0.75f, 1.5f) * Random.insideUnitCircle.normalized;
            spreadItem.ThrowToPoint(spreadItem.transform.position + (Vector3)offset, 0.4f, ThrowSpeed);
            // Items are released 100 ms apart, so ten items take about a second.
            await UniTask.Delay(100);
        }
    }

    private static async UniTask SpreadAsync(Vector3 spawnPos, List<RewordItem> rewordItems, float range)
    {
        foreach (var rewordItem in rewordItems.ToArray())
        {
            var spreadItem = rewordItem.ItemData.Spawn(spawnPos);
            Vector2 offset = range * Random.Range(0.75f, 1.5f) * Random.insideUnitCircle.normalized;
            var traitSelector = spreadItem.GetComponent<TraitSelector>();
            if (traitSelector)
            {
                // Marks the trait selector unavailable on every spread item before any trait roll.
                traitSelector.IsAvailable = false;
                // Rolls only when the item data allows traits at all; a traitChance of 0.3 passes
                // about 30% of the time, since Random.value lies in [0, 1].
                if (rewordItem.traitChance > Random.value && spreadItem.Data.TraitChance > 0f)
                {
                    traitSelector.AddTrait();
                }
            }

            spreadItem.ThrowToPoint(spreadItem.transform.position + (Vector3)offset, 0.4f, ThrowSpeed);
            // Shorter 50 ms spacing than the other spreads.
            await UniTask.Delay(50);
        }
    }

    private static async UniTask SpreadAsync(Vector3 spawnPos, List<RewordItem> rewordItems, float range, Rank traitRank, bool isOwnedTrait)
    {
        if (isOwnedTrait)
        {
            // Gathers the given-rank, non-evolvable traits held by non-AI players, for CheckOwned
            // to filter against.
            OwnedTraits.Clear();
            foreach (PlayerObjectController playerObjectController in PlayerManager.Players)
            {
                if(playerObjectController.Player.PlayerController.PlayerType == PlayerType.AI) continue;
                foreach (Traits.Trait trait in playerObjectController.Player.TraitHolder.Traits)
                {
                    if (trait.IsCanEvolve.CurrentValue || trait.Data.Rank != traitRank) continue;
                    OwnedTraits.Add(trait.Data);
                }
            }
        }

        foreach (var rewordItem in rewordItems.ToArray())
        {
            var spreadItem = rewordItem.ItemData.Spawn(spawnPos);
            Vector2 offset = range * Random.Range(0.75f, 1.5f) * Random.insideUnitCircle.normalized;
            var traitSelector = spreadItem.GetComponent<TraitSelector>();
            if (traitSelector)
            {
                traitSelector.IsAvailable = false;
                if (rewordItem.traitChance > Random.value && spreadItem.Data.TraitChance > 0f)
                {
                    traitSelector.AddTrait();
                }
            }

            // Items that lack a NormalTraitSelector get one trait of the given rank attached
            // directly.
            if (spreadItem.GetComponent<NormalTraitSelector>() == null)
            {
                Data.Traits.Trait traitData = Database.GetAll<Data.Traits.Trait>()
                    .AsValueEnumerable()
                    .Where(x => x.Rank == traitRank)
                    .Where(x => x.IsEnabled)
                    .Where(isOwnedTrait ? CheckOwned : _ => true)
                    .RandomPick();
                
                // When no player owns a matching trait, falls back to any enabled trait of that
                // rank.
                if(traitData == null)
                {
                    traitData = Database.GetAll<Data.Traits.Trait>()
                        .AsValueEnumerable()
                        .Where(x => x.Rank == traitRank)
                        .Where(x => x.IsEnabled)
                        .RandomPick();
                }
                
                // With no enabled trait of that rank, the item keeps its spawn point, skipping the
                // throw and the delay.
                if (traitData == null) continue;

                spreadItem.AddTrait(TraitManager.CreateTrait(traitData));
            }

            spreadItem.ThrowToPoint(spreadItem.transform.position + (Vector3)offset, 0.4f, ThrowSpeed);
            await UniTask.Delay(100);
        }

        // Emptied afterwards so later ownership filters start from nothing.
        OwnedTraits.Clear();
    }

    private static bool CheckOwned(Data.Traits.Trait trait)
    {
        // Matches by Id, not by reference.
        return OwnedTraits.Any(x => x.Id == trait.Id);
    }

    private static readonly List<Data.Traits.Trait> OwnedTraits = new List<Data.Traits.Trait>();
    
    private const float ThrowSpeed = 8f;

    [Command(requiresAuthority = false)]
    public void DropItem(RewordItem rewordItem, Vector3 point, float spreadRange = 1f, Player previousHolder = null, ItemSpawnType itemSpawnType = ItemSpawnType.Drop, NetworkConnectionToClient sender = null)
    {
        // Every drop comes from the server's own game flow; a remote client's call is refused.
        if (sender != NetworkServer.localConnection)
            return;
        // Spawns rewordItem.count separate items; a count of zero or less spawns nothing.
        for (int i = 0; i < rewordItem.count; i++)
        {
            Item item = rewordItem.ItemData.Spawn(point, Quaternion.identity, float.NaN, itemSpawnType);
            // Marked airborne so CheckOutOfBound ignores it until it lands.
            item.IsGrounded = false;
            var traitSelector = item.GetComponent<TraitSelector>();
            if (traitSelector)
            {
                traitSelector.IsAvailable = false;
                // Unlike SpreadAsync, this roll does not check the item data's TraitChance.
                if (rewordItem.traitChance > Random.value)
                {
                    traitSelector.AddTrait();
                }
            }

            if (previousHolder)
            {
                // Records who dropped the item via the player's ItemHolder.
                item.PrevHolder = previousHolder.ItemHolder;
            }

            // Lands within spreadRange of the drop point, at height 0.5 and speed 1.5.
            item.ThrowToPoint(item.transform.position + (Vector3)Random.insideUnitCircle * spreadRange, 0.5f, 1.5f);
        }
    }

    private const float ThrowHeight = 1f;

    /// <summary>
    /// Runs on whichever side calls it; a null or destroyed item is ignored.
    /// </summary>
    public void RpcDrop(Item resource, Vector3 position, Vector3 movePosition, float height = ThrowHeight, float speed = ThrowSpeed)
    {
        if (!resource)
            return;

        resource.ThrowToPoint(position + movePosition, height, speed);
    }

    public static string GetTraitOrb(bool isLoot, Rank rank)
    {
        // Maps a rank to an item key: loot orbs exist only for Epic and Legendary, Dark uses the
        // Common orb, and any other rank throws ArgumentOutOfRangeException.
        return isLoot
            ? rank switch
            {
                Rank.Epic => "Item_LootTraitOrb_Epic",
                Rank.Legendary => "Item_LootTraitOrb_Legendary",
                _ => throw new ArgumentOutOfRangeException(nameof(rank), rank, null)
            }
            : rank switch
            {
                Rank.Common => "Item_TraitOrb_Common",
                Rank.Epic => "Item_TraitOrb_Epic",
                Rank.King => "Item_TraitOrb_King",
                Rank.Legendary => "Item_TraitOrb_Legendary",
                Rank.Dark => "Item_TraitOrb_Common",
                _ => throw new ArgumentOutOfRangeException(nameof(rank), rank, null)
            };
    }

    public static void Register(Item item)
    {
        Items.Add(item);
        ManagedItems.Add(item);
        // A duplicate instance ID is logged, but the item is still appended to Items and the event
        // still fires.
        if (!ItemDictionary.TryAdd(item.GetInstanceID(), item))
        {
            Debug.LogError($"Item {item} already registered", item);
        }

        OnItemRegistered?.Invoke(item);
        // Keeps ItemInfos the same length as Items for Update's index loop.
        UpdateItemInfos();
    }

    public static void Unregister(Item item)
    {
        // Unknown or already removed items are ignored, so a repeat call is harmless.
        if (!ManagedItems.Contains(item))
        {
            return;
        }

        Items.Remove(item);
        ManagedItems.Remove(item);
        ItemDictionary.Remove(item.GetInstanceID());
        OnItemUnregistered?.Invoke(item);
        UpdateItemInfos();
    }
}
