/*
 * Keeps a networked ore store that an owner's player fills and empties. On the server, collected
 * resource items are added up to MaxResourceAmount and TakeResource drops ore back into the world.
 * Each change is pushed to clients through RpcUpdateStorage, and UpdateCollectorSession tells the
 * OreCollector how much space is left. Ownership flows from SetOwner or a client's CmdSyncOwner
 * into RpcInitialize, which sets Network_owner and then decides who may interact with the item and
 * whether the owner's ribbon is shown.
 */
using Cysharp.Threading.Tasks;
using ItemDetector;
using ItemManagerUnsafe;
using LitMotion;
using Mirror;
using R3;
using ObservableCollections;
using Data;
using Scripts.Util;
using UnityEngine;
using UnityEngine.AddressableAssets;

[RequireComponent(typeof(Item))]
[RequireComponent(typeof(OreCollector))]
public class Vault : NetworkBehaviour, IPoolable
{
    private const int Amount = 1;
    [System.NonSerialized] public int BaseMaxResourceAmount = 10;
    
    public SpriteRenderer vaultSprite;
    public SpriteRenderer ribonSprite;
    [field: SerializeField] public Scripts.Util.Observable<int> ResourceAmount { get; private set; }
    [field: SerializeField] public Scripts.Util.Observable<int> MaxResourceAmount { get; private set; }
    [field: SerializeField] public CircleDetector Detector { get; private set; }
    [field: SerializeField] public float PopRadius { get; private set; }
    [SerializeField] private SpriteRenderer highlightSprite;
    [SerializeField] private ShadowSprite shadowSprite;
    
    public Player Owner => Network_owner;
    public ItemCollector Collector => _oreCollector;
    public Item Item => _item;
    
    public bool IsFull => ResourceAmount.Value >= MaxResourceAmount.Value;

    public SpriteRenderer HighlightSprite => highlightSprite;

    private Item _item;
    private OreCollector _oreCollector;
    
    /// <summary>
    /// The hook runs with the previous and new owner.
    /// </summary>
    [SyncVar(hook = nameof(OnOwnerChanged))] private Player _owner;

    /// <summary>
    /// Assigning here calls OnOwnerChanged directly, but only when the owner actually changes.
    /// </summary>
    private Player Network_owner
    {
        get => _owner;
        set { if (_owner == value) return; var old = _owner; _owner = value; OnOwnerChanged(old, value); }
    }
    private void Awake()
    {
        _item = GetComponent<Item>();
        _oreCollector = GetComponent<OreCollector>();
        // Keeps the serialized maximum so that OnSpawned can restore it after OnDespawned has set
        // the maximum to zero.
        BaseMaxResourceAmount = MaxResourceAmount.Value;
    }

    private void Start()
    {
        ResourceAmount.Subscribe(UpdateCollectorSession);
        MaxResourceAmount.Subscribe(_ =>
        {
            // The sprite grows with capacity: a maximum of 50 gives a scale of 1 + 50/50 = 2.
            _item.itemSpriteTransform.localScale = Vector3.one * (1 + MaxResourceAmount.Value / 50f);
            UpdateCollectorSession(ResourceAmount.Value);
        });
        UpdateCollectorSession(ResourceAmount.Value);
        _oreCollector.OnItemCollect += StoreResource;
    }

    public override void OnStartClient()
    {
        // Asks the server to resend the owner; requiresAuthority is false, so any client may call
        // it.
        CmdSyncOwner();
    }

    [Command(requiresAuthority = false)]
    private void CmdSyncOwner()
    {
        // With no owner set, PlayerManager.Daddy is sent instead.
        RpcInitialize(Owner ? Owner : PlayerManager.Daddy);
    }
    
    private void Update()
    {
        // On the server, while the vault has no owner, PlayerManager.Daddy is broadcast each frame
        // until Owner is set.
        if (Owner != null || !NetworkServer.active)
        {
            return;
        }
        
        RpcInitialize(PlayerManager.Daddy);
    }

    private void OnDrawGizmosSelected()
    {
    }

    public void OnSpawned()
    {
        MaxResourceAmount.Value = BaseMaxResourceAmount;
    }

    public void OnDespawned()
    {
        Network_owner = null;
        _item.IsInteractable = true;
        ResourceAmount.Value = 0;
        MaxResourceAmount.Value = 0;
    }

    private void OnOwnerChanged(Player oldOwner, Player newOwner)
    {
        if(newOwner == null) return;
        UpdateItemPermission();
    }

    public void TakeResource(int amount = -1)
    {
        if (Network_owner == null) return;
        
        // With the default of -1, Random.Range(2, 4) on ints returns 2 or 3, because the upper
        // bound is excluded.
        amount = amount == -1 ? UnityEngine.Random.Range(2, 4) : amount;
        
        var direction = Network_owner.Watching.IsWatchingLeft
            ? -_item.itemSpriteTransform.right
            : _item.itemSpriteTransform.right;
        
        // Ore drops 0.8 units to the side the owner is facing.
        var position = _item.itemSpriteTransform.position + direction * 0.8f;
        
        TakeResource(amount, position, PopRadius);
    }

    public void TakeResource(int amount, Vector2 point, float radius = 1f)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        if (ResourceAmount.Value < 1)
        {
            return;
        }

        // Takes no more than is stored: with 2 stored and 3 asked for, 2 are dropped and the store
        // reaches 0.
        if (ResourceAmount.Value < amount)
        {
            amount = ResourceAmount.Value;
        }

        ResourceAmount.Value -= amount;
        
        var reward = new Tutorials.RewordItem()
        {
            id = "Item_OreItem",
            traitChance = 0,
            count = amount
        };
        
        ItemManager.Instance.DropItem(reward, point, radius, Network_owner, ItemSpawnType.Trait);

        RpcUpdateStorage(ResourceAmount.Value);
    }

    [ClientRpc]
    public void RpcSetMaxResource(int maxResource)
    {
        MaxResourceAmount.Value = maxResource;
        BaseMaxResourceAmount = maxResource;
        ResourceAmount.ForceNotify();
        UpdateCollectorSession(ResourceAmount.Value);
    }

    [ClientRpc]
    public void RpcSetResourceAmount(int amount)
    {
        ResourceAmount.Value = amount;
        UpdateCollectorSession(amount);
    }

    [ClientRpc]
    public void RpcSetChangeSkin(string path, float shadowSize)
    {
        SetChangeSkinAsync(path, shadowSize).Forget();
    }
    
    private async UniTask SetChangeSkinAsync(string path, float shadowSize)
    {
        vaultSprite.sprite = await Addressables.LoadAssetAsync<Sprite>(path);
        
        shadowSprite.transform.localScale = new Vector3(shadowSize, shadowSize, shadowSize);
    }
    
    public void UpdateCollectorSession(int amount)
    {
        // Only the server drives the collector.
        if(!NetworkServer.active) return;

        // Free space is the maximum minus the amount: with a maximum of 10 and 7 stored,
        // StartSession(3); when the store is full, the session ends.
        if (MaxResourceAmount.Value - amount == 0)
        {
            _oreCollector.EndSession();
        }
        else
        {
            _oreCollector.StartSession(MaxResourceAmount.Value - amount);
        }
    }

    [ClientRpc]
    private void RpcInitialize(Player owner)
    {
        // Skips the update when the owner is already set, for example when SetOwner has already
        // assigned it on a host.
        if (Owner == owner)
        {
            return;
        }
        
        Network_owner = owner;

        UpdateItemPermission();
    }

    private void StoreResource(Item item)
    {
        if (!NetworkServer.active) return;
        // Resources are only accepted while the vault itself rests on the ground and has space.
        if (!_item.IsGrounded) return;
        if (!item.Type.HasFlag(ItemType.Resource)) return;
        if (ResourceAmount.Value >= MaxResourceAmount.Value) return;
        
        // An item with a trait adds 3 and any other adds 1, capped at the maximum: with 9 of 10
        // stored, a trait item gives min(12, 10) = 10.
        ResourceAmount.Value = Mathf.Min(ResourceAmount.Value + (item.IsHaveTrait ? 3 : 1 * Amount), MaxResourceAmount.Value);
        item.RemoveImmediately();

        RpcUpdateStorage(ResourceAmount.Value);
    }

    private void UpdateItemPermission()
    {
        // Only the owner's local player may interact with the vault item.
        if (Owner == PlayerManager.Local.Player)
        {
            _item.IsInteractable = true;
        }
        else
        {
            _item.IsInteractable = false;
        }
        
        // The ribbon is shown only for players with an id other than -1 who are not king, and it
        // is coloured once the local player has been initialized.
        if (Owner.PlayerObjectController.PlayerId == -1) return;
        if (Owner.IsKing) return;
        
        PlayerManager.OnLocalPlayerInitialized += () =>
        {
            ribonSprite.gameObject.SetActive(true);
            ribonSprite.color = Owner.PlayerObjectController.Color;
        };
    }

    [ClientRpc]
    private void RpcUpdateStorage(int amount)
    {
        ResourceAmount.Value = amount;
        // Flashes the highlight by fading its alpha from 1 to 0 over 0.3 seconds.
        LMotion.Create(1f, 0f, 0.3f)
            .Bind(highlightSprite, (value, spriteRenderer) =>
            {
                spriteRenderer.color = new Color(1, 1, 1, value);
            });
        
        UpdateCollectorSession(amount);
    }

    [Server]
    public void SetOwner(Player player)
    {
        // The owner is set on the server first, then RpcInitialize sends it to clients.
        Network_owner = player;

        RpcInitialize(player);

        ribonSprite.color = Owner.PlayerObjectController.Color;
    }
}
