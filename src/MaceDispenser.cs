/*
 * World object whose pickup is never held. Instead it spawns a mace handle, or with luck a mini
 * mace, together with its trait. It hands that item to the picker and spawns exp orbs. Clients
 * play the dispense animation and block interaction for _dispenseInterval. On each pool spawn,
 * interaction is blocked for _startDelay.
 */
using Cysharp.Threading.Tasks;
using Data;
using CyvaVan.Data;
using Mirror;
using Traits;
using UnityEngine;
using UI;
using ZLinq;

public class MaceDispenser : ItemEventBehaviour, IPoolable
{
    /// <summary>
    /// Write-only; it sets whether the item can be interacted with.
    /// </summary>
    private bool IsCanPickup
    {
        set
        {
            Item.IsInteractable = value;
        }
    }
    [SerializeField] private int _maceChance = 10;
    [SerializeField] private float _dispenseInterval = 1.5f;
    [SerializeField] private float _startDelay = 0.5f;
    
    private static readonly int DispenseTriggerHash = Animator.StringToHash("Dispense");
    private static readonly int HasAmountHash = Animator.StringToHash("HasAmount");

    [SerializeField] private GameObject _maceHandleObject;

    private Animator _animator;
    
    private const string MacePrefabID = "Item_MiniMoldyMace";
    private const string MaceHandlePrefabID = "Item_MoldyHandle";
    
    private string TraitId => "Trait_MiniMoldyMace";
    private string HandleTraitId => "Trait_MoldyHandle";

    protected override void Awake()
    {
        base.Awake();
        _animator = GetComponentInChildren<Animator>();
    }

    protected override void OnPickup(object sender, ItemEventArgs e)
    {
        // Sent before the early returns, so clients play the dispense even when no item is given.
        RpcOnPickup();
        if(Item.blockPickup)
            return;
        if(_eventCount["OnPickupEvent"] > 0)
            return;
        string id = MaceHandlePrefabID;
        string traitId = HandleTraitId;
        int expCount = 5;
        Data.ABCRank expRank = Data.ABCRank.C;
        // A non-player holder always gets the handle and no exp.
        var player = e.ItemHolder?.CurrentEntity as Player;
        if (player != null)
        {
            // Success upgrades the reward to the mace with 10 B-rank orbs instead of 5 C-rank
            // ones.
            if (player.Stat.IsLucky(player, _maceChance))
            {
                id = MacePrefabID;
                traitId = TraitId;
                expCount = 10;
                expRank = ABCRank.B;
            }
        }
        var item = CyvaVan.Data.Database.Search<Data.Items.Item>(id).Spawn(transform.position);
        var trait = TraitManager.CreateTrait(CyvaVan.Data.Database.Search<Data.Traits.Trait>(traitId));
        // The trait is added only if the spawned item has no initializer with the same trait id,
        // so it is not added twice.
        if(item.TraitInitializers.AsValueEnumerable().All(t=>t.Trait?.Data.Id != traitId))
            item.AddTrait(trait);
        var holder = e.ItemHolder;
        if (holder == null)
        {
            Debug.LogError("Player is null");
            return;
        }
        if (item == null)
        {
            Debug.LogError("Item is null");
            return;
        }
        if (!holder.IsCanPickUp)
        {
            Debug.LogError("Player is not can pick up");
            return;
        }
        // The change event fires with the old item before that item is dropped.
        holder.OnRealHoldItemChangedEventInvoke(holder.HoldingItem, item);
        if (holder.IsHoldingItem)
            holder.HoldingItem.Drop();
        item.Holder = holder;
        for (int i = 0; i < expCount; i++)
        {
            if(player == null)
                break;
            ExpManager.Instance.SpawnExp(_maceHandleObject.transform.position, expRank, player, 6);
        }
        holder.OnPickUp(item);
    }

    [ClientRpc]
    private void RpcOnPickup()
    {
        OnTakeMaceAsync().Forget();
    }
    
    [ClientRpc]
    public void SetWatchDirRpc(Vector2 dir)
    {
        // Mathf.Sign returns 1 for 0, so a zero x faces right.
        _animator.transform.localScale = new Vector3(Mathf.Sign(dir.x),1,1);
    }

    private async UniTask OnTakeMaceAsync()
    {
        IsCanPickup = false;
        _animator.SetTrigger(DispenseTriggerHash);
        await UniTask.WaitForSeconds(_dispenseInterval);
        IsCanPickup = true;
    }
    
    private async UniTask StartAsync()
    {
        IsCanPickup = false;
        await UniTask.WaitForSeconds(_startDelay);
        IsCanPickup = true;
    }

    /// <summary>
    /// Pooled dispensers are reset each time they are spawned: interaction waits for the start
    /// delay, and the handle is shown again.
    /// </summary>
    public void OnSpawned()
    {
        StartAsync().Forget();
        _animator.SetBool(HasAmountHash, true);
        _maceHandleObject.SetActive(true);
    }

    public void OnDespawned()
    {
    }
}
