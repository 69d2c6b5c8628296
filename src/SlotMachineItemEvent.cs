/*
 * On eat, searches every StatSlotMachine in the scene for the one whose Player is the eater and
 * triggers a shuffle at the serialized rank; a non-Player holder or no match does nothing.
 */
using System;
using UnityEngine;
using ZLinq;

public class SlotMachineItemEvent : OnEatItemEvent
{
    [SerializeField]
    private Data.Rank _targetRank;
    protected override void OnEatEvent(ItemEventArgs e)
    {
        var player = e.ItemHolder.CurrentEntity as Player;
        
        if (player == null)
            return;
        
        var slotMachine = UnityEngine.Object.FindObjectsByType<StatSlotMachine>(FindObjectsSortMode.None).AsValueEnumerable()
            .FirstOrDefault(s => s.Player == player);
        slotMachine?.TriggerShuffle(_targetRank);
    }
}
