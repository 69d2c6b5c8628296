/*
 * Shows a buff effect when this potion is smashed by a player. The server-side smash handler sends
 * the item and the player's position to all clients. Each client then spawns the configured prefab
 * with the configured colour, passing the holder's GameObject.
 */
using Mirror;
using UnityEngine;

public class StatPotionItemEvent : ItemEventBehaviour
{
    [SerializeField]
    private GameObject buffEffectPrefab;
        
    [SerializeField]
    private Color buffEffectColor = Color.white;
    
    private StatHandle _statHandle;
    
    protected override void Awake()
    {
        base.Awake();
        _statHandle = GetComponent<StatHandle>();
    }

    protected override void OnSmash(object sender, ItemEventArgs e)
    {
        var sender_item = sender as Item;
        // Only smashes whose holder has a Player component produce the effect; the base smash
        // handling is not called here.
        var player = e.ItemHolder.GetComponent<Player>();
        if (player == null)
        {
            return;
        }
        RpcBuffEffectPrefab(sender_item , player.transform.position);
        
        
    }

    [ClientRpc]
    private void RpcBuffEffectPrefab(Item item, Vector3 position)
    {
        // The item reference can arrive as null on a client, in which case nothing is shown.
        if (item == null )
        {
            return;
        }

        if (buffEffectPrefab == null)
        {
            // A missing prefab is treated as a setup error and throws instead of failing silently.
            throw new MissingReferenceException("BuffEffectPrefab is null" + item.name);
        }

        NetworkSingleton<EffectManager>.Instance
            .CreateEffect(buffEffectPrefab, position, Quaternion.identity, buffEffectColor, -1f, item.Holder.gameObject);
    }
    
    public override bool Weaved() => true;
}
