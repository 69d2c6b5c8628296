/*
 * Rerolls the holder's stat slot machine toward a set rank when the potion is eaten. This runs
 * only on the server, and only when a holder with a Player component exists.
 */
using Mirror;
using UnityEngine;

public class SlotMachinePotionItemEvent : ItemEventBehaviour
{
    [SerializeField]
    private Data.Rank targetRank;

    protected override void OnEat(object sender, ItemEventArgs e)
    {
        // The base eat handling runs on every peer before the server-only checks below.
        base.OnEat(sender, e);

        if (!NetworkServer.active)
        {
            return;
        }

        if (e.Item.Holder == null)
        {
            return;
        }

        var player = e.Item.Holder.GetComponent<Player>();
        if (player == null)
        {
            return;
        }
        
        player.GetComponentInChildren<StatSlotMachine>()?.TriggerShuffle(targetRank);
    }
    
    public override bool Weaved() => true;
}
