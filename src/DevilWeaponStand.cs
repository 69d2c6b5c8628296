/*
 * Networked stand that, on the server, spawns a weapon item, either random or fixed by id, and
 * hands it to a pooled item-holder entity parented to the stand, raising its hand animation. The
 * server waits for the holder to connect before broadcasting its setup to clients. Clients that
 * join later ask the server for the holder through a command and then apply the same local setup.
 * When a player picks the weapon up, the listener is removed and the hand-down animation plays.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Data;
using Data.Weapons;
using DG.Tweening;
using Floor;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using ZLinq;

public class DevilWeaponStand : NetworkBehaviour, ITriggerItem
{
    /// <summary>
    /// The holder prefab is loaded from this resource path on first use.
    /// </summary>
    private readonly LazyResource<ItemHolderEntity> _holderEntityPrefab = new("Network/Monster/Misc/PickupAbleItemHolderEntity");
    [SerializeField] private Transform weaponSpawnPoint;
    [SerializeField] private CustomNetworkAnimator animator;
    [SerializeField] private ItemHolderEntitySpawner.ItemHolderEntitySpawnData _itemHolderEntitySpawnData;

    private ItemHolderEntity _currentItemHolderEntity;
    private static readonly int HandUpHash = Animator.StringToHash("HandUp");
    private static readonly int HandDownHash = Animator.StringToHash("HandDown");
        
    /// <summary>
    /// An empty id means a random weapon is chosen.
    /// </summary>
    private string _weaponId = "";
    private Item _spawnedItem;
    private CancellationTokenSource _cancellationTokenSource;
    public event System.Action OnTrigger;
    private void Awake()
    {
        _cancellationTokenSource?.Cancel();
        // Linking to the destroy token ends a pending wait in InitEntity if the stand is
        // destroyed.
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        if (NetworkSingleton<Underworld>.IsExist && TryGetComponent(out NetworkIdentity networkIdentity))
            NetworkSingleton<Underworld>.Instance.RegisterNetworkObject(networkIdentity);
        // Pure clients without a holder ask the server for one; the host already set it up through
        // the RPC.
        if (!NetworkServer.active && _currentItemHolderEntity == null)
            RequestSyncItemHolderEntity();
    }

    [Command(requiresAuthority = false)]
    private void RequestSyncItemHolderEntity(NetworkConnectionToClient sender = null)
    {
        if (sender == null)
            return;
        
        // If the server has not created a holder yet, nothing is sent, and the client later
        // receives it through RpcInitEntity.
        if (_currentItemHolderEntity != null)
            TargetSyncItemHolderEntity(sender, _currentItemHolderEntity);
    }

    [TargetRpc]
    private void TargetSyncItemHolderEntity(NetworkConnectionToClient sender, ItemHolderEntity currentItemHolderEntity)
    {
        // Ignored when RpcInitEntity has already initialised the holder, so setup is not applied
        // twice.
        if (_currentItemHolderEntity != null)
            return;
        _currentItemHolderEntity = currentItemHolderEntity;
        LocalInitEntity(_currentItemHolderEntity);
    }

    public void SetWeaponId(string weaponId)
    {
        _weaponId = weaponId;
    }

    public void SpawnWeapon()
    {
        if (!NetworkServer.active) return;
        
        // Get available weapons
        var weapons = Database.GetAll<DarkLegendWeaponStat>();
        
        // Select random weapon
        var randomWeapon = Database.GetAll<Data.Items.Item>()
            .Where(x=>x.Type.HasFlagNonAlloc(ItemType.Weapon))
            .Where(x=>x.Id != "Item_Scythe")
            .Where(x=>weapons.Any(y=>y.Id == x.Id)).RandomPick();
        // An explicit id overrides the random pick; if the lookup finds nothing, the next check
        // stops the spawn.
        if (_weaponId != "")
            randomWeapon = Database.Search<Data.Items.Item>(_weaponId);
        
        if (randomWeapon == null) return;
        
        // Spawn weapon
        _spawnedItem = randomWeapon.Spawn(weaponSpawnPoint.position, Quaternion.identity);
        SpawnItemHolder().Forget();
    }
    
    private async UniTask SpawnItemHolder()
    {
        if (_spawnedItem == null) return;
        var itemHolderEntityObject = NetworkPoolManager.Get(_holderEntityPrefab.Value);
        // Clients must have parented and configured the holder before the item is attached to it.
        await InitEntity(itemHolderEntityObject);
        _spawnedItem.PickUp(itemHolderEntityObject.ItemHolder);
        // Subscribing after the holder takes the item keeps that first pickup from being handled
        // as a player pickup.
        _spawnedItem.OnPickupEvent += OnPickupEvent;
        animator.SetTrigger(HandUpHash);
        
    }

    private void OnPickupEvent(object sender, ItemEventArgs e)
    {
        // Only a pickup by a player ends the display; pickups by other holders keep the listener
        // attached.
        if (e.ItemHolder?.CurrentEntity is Player)
        {
            e.Item.OnPickupEvent -= OnPickupEvent;
            _spawnedItem.IsGrounded = false;
            animator.SetTrigger(HandDownHash);
        }
    }
    
    private async UniTask InitEntity(ItemHolderEntity itemHolderEntity)
    {
        if (_cancellationTokenSource == null)
            return;
        
        // Waits until the pooled holder is connected, so the RPC can reference it on clients.
        await UniTask.WaitUntil(() => itemHolderEntity.IsConnected,cancellationToken: _cancellationTokenSource.Token);
        RpcInitEntity(itemHolderEntity);
    }
    
    [ClientRpc]
    
    protected virtual void RpcInitEntity(ItemHolderEntity itemHolderEntity)
    {
        LocalInitEntity(itemHolderEntity);
    }

    protected virtual void LocalInitEntity(ItemHolderEntity itemHolderEntity)
    {
        // Places the holder at the stand's origin, applies the serialized spawn data, and hides it
        // from search and shadow rendering.
        var initData = _itemHolderEntitySpawnData;
        itemHolderEntity.transform.SetParent(transform);
        itemHolderEntity.transform.localPosition = Vector3.zero;
        
        itemHolderEntity.SetData(initData);
        itemHolderEntity.ItemHolderController.ItemHolder.IsSearchAbleHolder = false;
        itemHolderEntity.ItemHolderController.ItemHolder.IsShowShadow = false;
        // Stored so that later sync requests from joining clients can return this holder.
        _currentItemHolderEntity = itemHolderEntity;
    }

    public void SetWeaponAvailable()
    {
    }
}
