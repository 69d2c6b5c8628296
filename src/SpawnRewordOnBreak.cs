/*
 * Drops a list of reward items, assigned on the server, when the item is eaten or destroyed.
 * SetRewordItems replaces the list. OnEat and OnDestroyed share the _isDestroyed flag, so rewards
 * come out at most once per spawn until OnDespawned clears it. With _isSpreadItems set, the whole
 * list goes to ItemManager.SpreadItem; otherwise each reward is dropped at this position.
 */
using System.Collections.Generic;
using CyvaVan.Data;
using Mirror;
using Tutorials;
using UnityEngine;

[RequireComponent(typeof(BreakHandle))]
public class SpawnRewordOnBreak : DamagedItemEvent, IWithData<Data.Items.Spawn> {
    private bool _isDestroyed = false;
    
    [SerializeField]
    private bool _isSpreadItems = false;
    
    public Data.Items.Spawn Data { get; set; }
    
    private readonly List<RewordItem> _rewordItems = new();

    [Server]
    public void SetRewordItems(RewordItem[] rewordItems) {
        _rewordItems.Clear();
        _rewordItems.AddRange(rewordItems);
    }

    public override void OnDespawned() {
        _isDestroyed = false;
        base.OnDespawned();
    }

    protected override void OnEat(object sender, ItemEventArgs e) {
        // The base handler runs on every eat, before the once-only guard.
        base.OnEat(sender, e);
        
        if (_isDestroyed) {
            return;
        }
        _isDestroyed = true;
        
        if (_isSpreadItems) {
            NetworkSingleton<ItemManager>.Instance.SpreadItem(transform.position, _rewordItems);
        }
        else {
            foreach (var rewordItem in _rewordItems) {
                NetworkSingleton<ItemManager>.Instance.DropItem(rewordItem, transform.position);
            }
        }
    }

    protected override void OnDestroyed(AttackEvent attackEvent) {
        if (_isDestroyed) {
            return;
        }
        _isDestroyed = true;
        
        if (_isSpreadItems) {
            NetworkSingleton<ItemManager>.Instance.SpreadItem(transform.position, _rewordItems);
        }
        else {
            foreach (var rewordItem in _rewordItems) {
                NetworkSingleton<ItemManager>.Instance.DropItem(rewordItem, transform.position);
            }
        }

        // Unlike in OnEat, the base handler runs only on the first call, after the rewards drop.
        base.OnDestroyed(attackEvent);
    }
}
