using Mirror;
using UnityEngine;

/// <summary>
/// The grabbing side of an entity that holds things (a mouth, a vine, a stand): the server picks
/// items up into its ItemHolder and drops them. A held player shows VisualState and, if IsWriggle,
/// may wriggle free: with EscapeType.Nomal the player is dropped where it is, with FarFormHolder
/// it is flung away from the holder.
/// </summary>
[RequireComponent(typeof(ItemHolder))]
public class ItemHolderController : NetworkBehaviour
{
    private const float EscapeDistance = 2.5f;

    private ItemHolder _itemHolder;
    private WriggleInfo _wriggleInfo;
    private Player _heldPlayer;

    public ItemHolder ItemHolder => _itemHolder ??= GetComponent<ItemHolder>();
    public bool ShowInternetPlayerHPBar { get; set; } = true;
    public bool IsWriggle { get; set; }
    public EscapeType EscapeType { get; set; }
    public VisualState VisualState { get; set; }

    private void Awake() => ItemHolder.OnServerUnHoldEvent += (_, e) => ReleasePlayer(e.Item);

    public void SetWriggleInfo(WriggleInfo wriggleInfo) => _wriggleInfo = wriggleInfo;

    /// <summary>Takes the item into the holder (letting go of the one held); a player taken may start to wriggle.</summary>
    public void PickUpItem(Item item)
    {
        if (!NetworkServer.active || !item || item.IsWillRemove) return;
        if (ItemHolder.IsHoldingItem && ItemHolder.HoldingItem != item) ItemHolder.HoldingItem.Drop();
        item.PickUp(ItemHolder);
        if (item.Holder != ItemHolder || !item.TryGetComponent(out Player player)) return;

        _heldPlayer = player;
        if (VisualState != VisualState.Normal)
            player.PlayerObjectController.VisualController.AddVisualState(VisualState, this);
        if (IsWriggle) player.PlayerWriggle.StartWriggle(_wriggleInfo, OnWriggleEnd);
    }

    public void Drop()
    {
        if (ItemHolder.IsHoldingItem) ItemHolder.HoldingItem.Drop();
    }

    /// <summary>Throws the held item to the given offset from this holder.</summary>
    public void Throw(Vector3 offset)
    {
        if (ItemHolder.IsHoldingItem) ItemHolder.HoldingItem.ThrowTo(transform.position + offset);
    }

    private void OnWriggleEnd()
    {
        var player = _heldPlayer;
        if (!player || player.Item.Holder != ItemHolder) return;
        player.Item.Drop();
        if (EscapeType != EscapeType.FarFormHolder) return;
        var away = ((Vector2)(player.transform.position - transform.position)).normalized;
        if (away == Vector2.zero) away = Vector2.down;
        player.Item.ThrowToPoint(player.transform.position + (Vector3)(away * EscapeDistance), 0.5f, 8f);
    }

    private void ReleasePlayer(Item item)
    {
        if (!_heldPlayer || item == null || item.gameObject != _heldPlayer.gameObject) return;
        _heldPlayer.PlayerObjectController.VisualController.RemoveBySource(this);
        _heldPlayer = null;
    }
}
