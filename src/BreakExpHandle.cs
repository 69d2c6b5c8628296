/*
 * Looks up an experience amount once in Awake by the serialized id. On break, it runs the base
 * break behaviour, then stops unless a server is active and an item is present.
 */
using Data;
using Mirror;
using UnityEngine;

public class BreakExpHandle : BreakHandle
{
    [SerializeField] private string _id = "";

    private int _breakExpAmount;

    protected override void Awake()
    {
        base.Awake();
        var expTable = CyvaVan.Data.Database.Search<ExpTable>(_id);
        _breakExpAmount = expTable.ExpAmount;
    }

    public override void OnBreak(AttackEvent attackEvent)
    {
        base.OnBreak(attackEvent);
        if (!NetworkServer.active)
            return;
        if (Item is null)
            return;
        var currentEntity = attackEvent.attacker;
    }
}
