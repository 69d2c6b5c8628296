/*
 * On the server, each pooled spawn takes one ItemHolderEntity from the network pool per spawn-data
 * entry. It waits until each holder is connected, then sends an RPC so every peer parents and
 * configures it the same way from this spawner's serialized settings. Clients that start later ask
 * the server for the current holders and their data indexes and apply the same setup. GetHolder
 * hands out unused holders, and an unhold or remove-being-held event frees them again. When the
 * owning entity dies or the spawner despawns, pending waits are cancelled and connected holders
 * are unparented and their items dropped; the server also returns them to the pool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using JetBrains.Annotations;
using Mirror;
using R3;
using Unity.Cinemachine;
using CyvaVan.Util;
using UnityEngine;

/// <summary>
/// 푸아송같은 ItemHolderEntity를 생성하는 행위자
/// </summary>
public class ItemHolderEntitySpawner : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    /// <summary>
    /// 푸아송 리소스
    /// </summary>
    private readonly LazyResource<ItemHolderEntity> _holderEntityPrefab =
        new("Network/Monster/Misc/ItemHolderEntity");

    /// <summary>
    /// When null, SetInitEntity parents holders to _currentEntity's transform instead, so one of
    /// the two must be set.
    /// </summary>
    [SerializeField] protected Transform _spawnParent;

    /// <summary>
    /// 푸아송들이 가질 데이터값
    /// </summary>
    [SerializeField] protected List<ItemHolderEntitySpawnData> _itemHolderEntitySpawnDatas;

    /// <summary>
    /// 몸을 비트느냐?
    /// </summary>
    [SerializeField] protected bool _isWriggle = false;

    /// <summary>
    /// 먼치킨을 하는 생명체이므로 보여줘도 상관 없는 프로퍼티
    /// </summary>
    [SerializeField] protected bool _isShowInternetPlayerHpBar = true;

    /// <summary>
    /// Copied into each holder's ItemHolder.IsSearchAbleHolder during SetInitEntity, like the other
    /// flags here.
    /// </summary>
    [SerializeField] protected bool _isSearchAbleHolder = false;

    [SerializeField] protected bool _showShadow; // 그림자가 보이느지

    [SerializeField] protected EscapeType _escapeType;

    [SerializeField] protected VisualState _visualState;

    /// <summary>
    /// Its server death event triggers the release of all holders, and it is the fallback parent
    /// when _spawnParent is empty.
    /// </summary>
    [Header("비워놔도 됨")]
    [SerializeField] protected LivingEntity _currentEntity;

    /// <summary>
    /// These five values are packed into one WriggleInfo, with IsSweating forced to true, for every
    /// holder.
    /// </summary>
    [SerializeField] protected float _wriggleTimeRatio = 0.2f; // 비틀리는 정도

    [SerializeField] protected float _playerWriggleStrength = 0.12f; // 곱해지는 수치

    [SerializeField] protected float _wriggleCameraRatio = 0.7f; // 카메라 오브젝트 크기를 조정하는 비율

    [SerializeField] protected float _orthographicSizeValue = 5.0f;

    [SerializeField] protected float _targetYOffsetValue = 2.0f;

    /// <summary>
    /// 생선된 ItemHolderEntity들
    /// </summary>
    public List<ItemHolderEntity> ItemHolderEntities { get; private set; } = new();

    /// <summary>
    /// Lets RequestSyncHolder find each holder's position in _itemHolderEntitySpawnDatas; it is
    /// filled and cleared together with ItemHolderEntities.
    /// </summary>
    private Dictionary<ItemHolderEntity, ItemHolderEntitySpawnData> _spawnDataDictionary = new();
    /// <summary>
    /// Holders currently handed out by GetHolder; always a subset of ItemHolderEntities.
    /// </summary>
    protected List<ItemHolderEntity> UsingItemHolderEntities = new();

    /// <summary>
    /// 해당 스포너의 부모
    /// </summary>
    public Transform SpawnParent => _spawnParent;

    /// <summary>
    /// Linked to destroyCancellationToken, so pending waits end when this object is destroyed, the
    /// owner dies, or the spawner despawns.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource;

    /// <summary>
    /// 스폰된 순간 자신을 소유하고 있는 엔티티가 가진 ItemHodler들을 ItemHoldEntity와 연결
    /// </summary>
    public void OnSpawned()
    {
        if (NetworkServer.active == false)
            return;
        // A pooled spawner can be spawned again, so waits left from the previous use are cancelled
        // first.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        if (_currentEntity != null)
        {
            // Removing before adding keeps a single subscription across repeated pool spawns.
            _currentEntity.OnServerDeadEvent -= OnServerDead;
            _currentEntity.OnServerDeadEvent += OnServerDead;
        }

        for (int index = 0; index < _itemHolderEntitySpawnDatas.Count; ++index)
        {
            var itemHolderEntityObject = NetworkPoolManager.Get(_holderEntityPrefab.Value);
            // Not awaited: each holder initializes on its own once it connects.
            InitEntity(itemHolderEntityObject, index).Forget();
        }
    }

    /// <summary>
    /// 자신이 사라질 때, 연결된 holder들을 반환
    /// </summary>
    public void OnDespawned()
    {
        // Despawning reuses the death path with no attack event.
        OnServerDead(null);
    }

    [Command(requiresAuthority = false)]
    private void RequestSyncHolder(NetworkConnectionToClient sender = null)
    {
        // Without a sender the reply has no target, so the request is ignored.
        if (sender == null)
            return;

        List<int> indexes = new List<int>();
        foreach (var itemHolderEntity in ItemHolderEntities)
        {
            if (_spawnDataDictionary.TryGetValue(itemHolderEntity, out var spawnData))
            {
                // ItemHolderEntitySpawnData does not override Equals, so IndexOf matches the same
                // object and returns its list position, e.g. 1 for the second entry.
                indexes.Add(_itemHolderEntitySpawnDatas.IndexOf(spawnData));
            }
        }

        TargetSyncHolder(sender, ItemHolderEntities, indexes);
    }

    [TargetRpc]
    private void TargetSyncHolder(NetworkConnection target, List<ItemHolderEntity> itemHolderEntities,
        List<int> indexes)
    {
        // The two lists are parallel; an entity that arrives null is skipped while its index is
        // consumed, keeping the pairs aligned.
        for (int i = 0; i < itemHolderEntities.Count; i++)
        {
            var entity = itemHolderEntities[i];
            var index = indexes[i];
            if (entity == null)
                continue;

            SetInitEntity(entity, index);
        }
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // On a host, the server path has already filled the lists, so only pure clients request a
        // sync.
        if (NetworkServer.active == false)
        {
            RequestSyncHolder();
        }
    }

    /// <summary>
    /// On a host this also runs locally, which is how the server's ItemHolderEntities gets filled.
    /// </summary>
    [ClientRpc]
    protected void RpcInitEntity(ItemHolderEntity itemHolderEntity, int index)
        => SetInitEntity(itemHolderEntity, index);

    /// <summary>
    /// The index must exist in this peer's list; on clients, entries added later arrive through
    /// RpcAddSpawnData, which is sent before the init RPC.
    /// </summary>
    protected virtual void SetInitEntity(ItemHolderEntity itemHolderEntity, int index)
    {
        var spawnData = _itemHolderEntitySpawnDatas[index];
        if (_spawnParent != null)
        {
            itemHolderEntity.transform.SetParent(_spawnParent);
        }
        else
        {
            itemHolderEntity.transform.SetParent(_currentEntity.transform);
        }

        itemHolderEntity.transform.localPosition = Vector3.zero;
        itemHolderEntity.SetData(spawnData);
        itemHolderEntity.ItemHolderController.ShowInternetPlayerHPBar = _isShowInternetPlayerHpBar;
        itemHolderEntity.ItemHolderController.IsWriggle = _isWriggle;
        itemHolderEntity.ItemHolderController.ItemHolder.IsSearchAbleHolder = _isSearchAbleHolder;
        itemHolderEntity.ItemHolderController.ItemHolder.IsShowShadow = _showShadow;
        itemHolderEntity.ItemHolderController.EscapeType = _escapeType;
        itemHolderEntity.ItemHolderController.VisualState = _visualState;

        itemHolderEntity.ItemHolderController.SetWriggleInfo(new WriggleInfo
        {
            WriggleTimeRatio = _wriggleTimeRatio,
            PlayerWriggleStrength = _playerWriggleStrength,
            CameraRatio = _wriggleCameraRatio,
            OrthographicSizeValue = _orthographicSizeValue,
            TargetYOffsetValue = _targetYOffsetValue,
            IsSweating = true,
        });
        // Adds without a duplicate check, so each init or sync call for a holder adds one entry.
        ItemHolderEntities.Add(itemHolderEntity);
        _spawnDataDictionary[itemHolderEntity] = spawnData;
    }

    private async UniTask InitEntity(ItemHolderEntity itemHolderEntity, int index)
    {
        // No token exists unless OnSpawned ran on the server, so nothing is initialized otherwise.
        if (_cancellationTokenSource == null)
            return;

        try
        {
            // Checks once per Update frame until the holder reports it is connected.
            await UniTask.WaitUntil(() => { return itemHolderEntity.IsConnected; },
                timing: PlayerLoopTiming.Update, cancellationToken: _cancellationTokenSource.Token);
        }
        catch (OperationCanceledException)
        {
            // A holder cancelled before its init RPC goes back to the pool, and the exception is
            // rethrown so an awaiting caller sees the cancellation.
            CmdRelease(itemHolderEntity);
            throw;
        }

        RpcInitEntity(itemHolderEntity, index);
    }

    private void OnServerDead(AttackEvent attackEvent)
    {
        // Cancelling first stops holders that are still waiting from being initialized after the
        // lists are cleared.
        _cancellationTokenSource?.Cancel();
        ReleaseAllItemHolderEntities();
    }

    /// <summary>
    /// holderEntity를 추가
    /// </summary>
    /// <param name="holdParent"></param>
    /// <returns></returns>
    public async UniTask<ItemHolderEntity> AddNewItemHolderEntity([NotNull] Transform holdParent)
    {
        // With two entries, the new one lands at index 2 on the server and, through the RPC, on
        // pure clients.
        _itemHolderEntitySpawnDatas.Add(new ItemHolderEntitySpawnData(holdParent));
        RpcAddSpawnData(holdParent);
        var index = _itemHolderEntitySpawnDatas.Count - 1;

        var itemHolderEntityObject = NetworkPoolManager.Get(_holderEntityPrefab.Value);
        // Returns only after the holder connects and its init RPC is sent; if cancelled, the
        // holder has already been released and the exception propagates.
        await InitEntity(itemHolderEntityObject, index);
        return itemHolderEntityObject;
    }

    /// <summary>
    /// 서버에서 추가된 스폰 데이터를 클라이언트의 목록에도 추가 (호스트의 클라이언트는 서버와 같은 목록을 씀)
    /// </summary>
    [ClientRpc]
    private void RpcAddSpawnData(Transform holdParent)
    {
        // A host shares the server's list, so adding here would duplicate the entry and shift
        // later indexes.
        if (NetworkServer.active)
            return;
        _itemHolderEntitySpawnDatas.Add(new ItemHolderEntitySpawnData(holdParent));
    }

    /// <summary>
    /// 가진 모든 아이템을 던진다.
    /// </summary>
    public void ThrowAllItem()
    {
        foreach (var itemHolderEntity in ItemHolderEntities)
        {
            // Stops at the first unconnected holder, so holders after it are not thrown; each
            // throw uses a random vector within radius 5.
            if (!itemHolderEntity.IsConnected)
                break;
            itemHolderEntity.ItemHolderController.Throw(UnityEngine.Random.insideUnitCircle * 5);
        }
    }

    /// <summary>
    /// 가진 Item 목록 반환 (없으면 빈 리스트)
    /// </summary>
    /// <returns></returns>
    public List<Item> GetHoldingItems()
    {
        // A new list each call; holders with an empty hand add nothing.
        List<Item> holdItems = new();

        foreach (var itemHolderEntity in ItemHolderEntities)
        {
            if (!itemHolderEntity.IsConnected)
                break;

            if (itemHolderEntity.ItemHolderController.ItemHolder.HoldingItem != null)
                holdItems.Add(itemHolderEntity.ItemHolderController.ItemHolder.HoldingItem);
        }

        return holdItems;
    }

    /// <summary>
    /// 현재 잡고 있는 ItemHolderEntity들을 반환합니다.
    /// </summary>
    public List<ItemHolderEntity> GetHoldingItemHolderEntities => UsingItemHolderEntities;


    private void ReleaseAllItemHolderEntities()
    {
        foreach (var itemHolderEntity in ItemHolderEntities)
        {
            // Skipped holders are neither dropped nor released, but are still removed from the
            // lists below.
            if (!itemHolderEntity.IsConnected)
                continue;

            // itemHolderEntity와 부모 연결 끊음 
            itemHolderEntity.transform.SetParent(null);
            // 소유하고 있던 아이템이 ItemholderEntity의 자식이였다면
            if (itemHolderEntity.ItemHolderController.ItemHolder.HoldingItem != null)
            {
                // The item is detached before Drop so it stops moving with the holder about to be
                // released.
                itemHolderEntity.ItemHolderController.ItemHolder.HoldingItem.transform.SetParent(null);
                itemHolderEntity.ItemHolderController.Drop();
            }

            // Only the server returns holders to the pool; clients just unparent and drop locally.
            if (NetworkServer.active == true)
            {
                CmdRelease(itemHolderEntity);
            }
        }

        // 소유권을 제거 
        ItemHolderEntities.Clear();
        _spawnDataDictionary.Clear();
        // Afterwards GetHolder returns null until OnSpawned fills the lists again.
        UsingItemHolderEntities.Clear();
    }

    /// <summary>
    /// Mirror's Server attribute makes a client call log a warning and do nothing.
    /// </summary>
    [Server]
    private void CmdRelease(ItemHolderEntity itemHolderEntity)
    {
        NetworkPoolManager.Release(itemHolderEntity);
    }

    /// <summary>
    /// ItemHolderEntity를 가져오기
    /// </summary>
    /// <returns></returns>
    public virtual ItemHolderEntity GetHolder()
    {
        // Returns the first initialized holder not in use, or null when all are taken.
        ItemHolderEntity itemHolderEntity =
            ItemHolderEntities.FirstOrDefault(x =>
                UsingItemHolderEntities.Contains(x) == false);

        if (itemHolderEntity != null)
        {
            UsingItemHolderEntities.Add(itemHolderEntity);
            // Whichever of these events fires for this holder moves it back to the free set.
            itemHolderEntity.ItemHolder.OnServerUnHoldEvent += OnServerUnHold;
            itemHolderEntity.ItemHolder.OnRemoveBeingHoldEvent += OnRemoveBeingHold;
        }

        return itemHolderEntity;
    }

    private void OnRemoveBeingHold(object sender, ItemEventArgs e)
    {
        // Matches by ItemHolder; events for holders that are not in use are ignored.
        var itemHolderEntity = UsingItemHolderEntities.FirstOrDefault(x =>
            x.ItemHolder == e.ItemHolder);
        if (itemHolderEntity == null)
            return;
        UsingItemHolderEntities.Remove(itemHolderEntity);
        itemHolderEntity.ItemHolder.OnRemoveBeingHoldEvent -= OnRemoveBeingHold;
    }

    protected void OnServerUnHold(object sender, ItemEventArgs e)
    {
        // Same lookup as OnRemoveBeingHold, unsubscribing only this handler.
        var itemHolderEntity = UsingItemHolderEntities.FirstOrDefault(x =>
            x.ItemHolder == e.ItemHolder);
        if (itemHolderEntity == null)
            return;
        UsingItemHolderEntities.Remove(itemHolderEntity);
        itemHolderEntity.ItemHolder.OnServerUnHoldEvent -= OnServerUnHold;
    }

    public void DropAllItems()
    {
        foreach (var itemHolderEntity in ItemHolderEntities)
        {
            // Like ThrowAllItem, stops at the first unconnected holder.
            if (!itemHolderEntity.IsConnected)
                break;
            itemHolderEntity.ItemHolderController.Drop();
        }
    }

    /// <summary>
    /// A class rather than a struct, so IndexOf in RequestSyncHolder compares by reference.
    /// </summary>
    [Serializable]
    public class ItemHolderEntitySpawnData
    {
        public Transform HoldParent;

        public ItemHolderEntitySpawnData(Transform holdParent)
        {
            HoldParent = holdParent;
        }
    }
}
