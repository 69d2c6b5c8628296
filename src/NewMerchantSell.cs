/*
 * Drives a pooled merchant NPC on the server. RpcInitialize picks a weighted-random item and price
 * from the Merchant entries for this NPC. When the NPC stops after a MoveToCenterAround move,
 * SetSellInfo waits for that pick, opens a collection session at the price, spawns the item into
 * the NPC's hands and starts MoveAround. When the session ends, CompleteRole drops the item,
 * shouts thanks, plays a sound and starts the delayed disappearance. Nightfall or an underworld
 * floor change also removes the merchant, and _isDisappear keeps each teardown to one run per
 * spawn.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using Data;
using Data.Merchants;
using Floor;
using ItemManagerUnsafe;
using CyvaVan.Data;
using CyvaVan.Util.Preset;
using Merc.Scripts;
using Mirror;
using R3;
using UnityEngine;
using Random = UnityEngine.Random;

public class NewMerchantSell : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private ItemDetector.OreCollector itemCollector;

    private bool _itemInitialized = false;
    
    private Npc _npc;
    
    public SoundEnum interactionSound;
    
    private ItemHolderController _itemHolderController;
    
    private NpcMovementController _npcMovementController;
    
    [SerializeField] private CustomNetworkAnimator _networkAnimator;
    
    /// <summary>
    /// Animator bool that is set true once the NPC lands at its selling spot and false whenever it
    /// leaves.
    /// </summary>
    private static readonly int IsGroundHash = Animator.StringToHash("IsGround");

    private void Awake()
    {
        _npc = GetComponent<Npc>();
        _itemHolderController = GetComponent<ItemHolderController>();
        _npcMovementController = GetComponent<NpcMovementController>();

        // Both subscriptions are made only if their singleton exists at Awake. The day-cycle one
        // is undone in OnDestroy; the floor one is tied to this object through AddTo(this).
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging += OnStatusChanging;
        }

        if (NetworkSingleton<Floor.Underworld>.IsExist)
        {
            NetworkSingleton<Floor.Underworld>.Instance.CurrentFloor.Subscribe(OnUnderworldFloorChanged).AddTo(this);
        }
    }

    private void OnDestroy()
    {
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanging -= OnStatusChanging;
        }
    }

    /// <summary>
    /// Same teardown as DisappearTask but without its 3-second wait, so a floor change releases the
    /// NPC at once.
    /// </summary>
    private void OnUnderworldFloorChanged(uint floor)
    {
        if (!isServer)
        {
            return;
        }

        if (_isDisappear)
        {
            return;
        }

        _isDisappear = true;
        
        // _isDisappear is set before the session ends, so if ending it leads to CompleteRole, that
        // method only stops movement and returns.
        if (!itemCollector.Session.IsEnded)
        {
            itemCollector.EndSession();
        }

        _networkAnimator.SetBool(IsGroundHash, false);

        if (_itemHolderController.ItemHolder.HoldingItem != null)
        {
            _itemHolderController.ItemHolder.HoldingItem.Remove();
        }
        
        NetworkPoolManager.Release(gameObject);
    }

    private void OnStatusChanging(DayCycleType dayCycleType)
    {
        if (dayCycleType == DayCycleType.Night)
        {
            DisappearTask().Forget();
        }
    }

    public void OnSpawned()
    {
        // Handlers are added on each spawn and removed in OnDespawned, so a reused pooled object
        // does not stack them.
        itemCollector.OnSessionEnded += OnCollectEnded;
        _npc.onMovementStopped.AddListener(OnMovementStopped);
        _isDisappear = false;
    }

    public void OnDespawned()
    {
        itemCollector.OnSessionEnded -= OnCollectEnded;
        _itemInitialized = false;
        _npc.onMovementStopped.RemoveAllListeners();
    }

    private void OnMovementStopped(Type movementType)
    {
        if (!isServer)
        {
            return;
        }

        // Selling starts only on arrival from MoveToCenterAround; when any other movement type
        // stops, nothing happens.
        if (movementType != typeof(MoveToCenterAround))
        {
            return;
        }

        _networkAnimator.SetBool(IsGroundHash, true);

        SetSellInfo().Forget();
    }

    private async UniTask SetSellInfo()
    {
        // Waits for RpcInitialize to pick an item. If it found no eligible entries, the flag stays
        // false and this await does not complete.
        await UniTask.WaitUntil(() => _itemInitialized);
        
        if (NetworkServer.active)
        {
            itemCollector.StartSession(_price);
        }
        
        SetSellItem();
        
        _npcMovementController.StartMove(GetComponent<MoveAround>());
    }
    
    [ClientRpc]
    public void RpcInitialize()
    {
        var availableItems = Database.GetAll<Merchant>().Where(x => x.MerchantId == _npc.Id).Where(x => x.Ratio > 0).ToList();
        if (availableItems.Count == 0)
        {
            Debug.LogWarning($"No valid items with Ratio > 0 found for merchant {_npc.Id}");
            _itemInitialized = false;
            return;
        }

        int totalRatio = 0;
        foreach (var item in availableItems)
        {
            totalRatio += item.Ratio;
        }

        // Random.Range with ints excludes its max, so randomValue spans 0 to totalRatio inclusive.
        // With ratios 3 and 1 the total is 4: values 0 to 3 stop at the first entry (accumulated
        // 3), and value 4 stops at the second.
        int randomValue = Random.Range(0, totalRatio + 1);
        int accumulatedRatio = 0;

        foreach (var item in availableItems)
        {
            accumulatedRatio += item.Ratio;
            if (randomValue <= accumulatedRatio)
            {
                _sellItemId = item.ItemId;
                // The price is an inclusive int range between the truncated x and y, so a Price of
                // (5, 8) gives 5 to 8.
                _price = Random.Range((int)item.Price.x, (int)item.Price.y + 1);
                break;
            }
        }
        
        _itemInitialized = true;
    }

    public void SetSellItem()
    {
        // If the id is not in the Database, nothing is spawned and the NPC holds nothing.
        if (!Database.TrySearch(_sellItemId, out Data.Items.Item item))
        {
            return;
        }
        
        Item weaponItem = item.Spawn(transform.position, Quaternion.identity, item.TraitChance, ItemSpawnType.Trait);
        
        _itemHolderController.PickUpItem(weaponItem);
    }

    private void OnCollectEnded(ItemCollectSession session)
    {
        if (NetworkServer.active)
        {
            CompleteRole();
        }
    }

    private void CompleteRole()
    {
        // Movement stops before the checks below, so even a disappearing or uninitialized merchant
        // halts.
        _npcMovementController.StopMove();
        
        if (_isDisappear)
        {
            return;
        }
        
        if (!_itemInitialized)
        {
            Debug.LogError($"Item is not initialized for {name}");
            return;
        }

        _itemHolderController.Drop();

        NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(transform.position,
            new LanguageNetworkString("NPC_MerchantThanks"), 1f, NPCTextType.Shout);
        _npc.onCompleteRole.Invoke();

        if (interactionSound != SoundEnum.None)
        {
            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = interactionSound,
                Position = transform.position,
                Volume = 1f
            });
        }

        DisappearTask().Forget();
    }
    
    private bool _isDisappear;
    private int _price;
    private string _sellItemId;

    /// <summary>
    /// Marks the merchant as disappearing, closes any open session and clears IsGround, then waits
    /// 3000 ms before removing the held item and returning the object to the pool.
    /// </summary>
    private async UniTask DisappearTask()
    {
        if (!isServer)
        {
            return;
        }

        if (_isDisappear)
        {
            return;
        }

        _isDisappear = true;
        
        if (!itemCollector.Session.IsEnded)
        {
            itemCollector.EndSession();
        }

        _networkAnimator.SetBool(IsGroundHash, false);
        
        await UniTask.Delay(3000);

        if (_itemHolderController.ItemHolder.HoldingItem != null)
        {
            _itemHolderController.ItemHolder.HoldingItem.Remove();
        }
        
        NetworkPoolManager.Release(gameObject);
    }
}
