/*
 * On each roll, the server may spawn bread, or a cookie if the player has Trait_Cheer, and throw
 * it out near the player. The chance goes through the player's luck check, and the item lands
 * within Range scaled by player size.
 */
using Mirror;
using Traits;
using UnityEngine;

namespace Traits
{
public class Baking : Trait
{
    private float Chance => Data.Params[0];
    private float Range => Data.Params[1];
    
    protected override void OnRpcApply()
    {
        Player.PlayerRoll.OnRpcRoll += OnRoll;
    }

    private void OnRoll(Vector3 vector)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        // A failed luck check ends the roll with no text and no item.
        if (!Player.Stat.IsLucky(Player, Chance))
        {
            return;
        }
        NetworkSingleton<NPCTextManager>.Instance.CreateNPCText((Vector3)Player.CenterPos, new CyvaVan.Util.Preset.LanguageNetworkString("Script_Bake"), NPCTextType.Shout);

        var item = (Player.TraitHolder.IsHaveTrait("Trait_Cheer", true) ? CyvaVan.Data.Database.Search<Data.Items.Item>("Item_Cookie") : CyvaVan.Data.Database.Search<Data.Items.Item>("Item_Bread")).Spawn(Player.CenterPos, Quaternion.identity, float.NaN, ItemSpawnType.Trait);
        item.IsGrounded = false;

        this.TriggerActivateTraitServer();
        NetworkSingleton<ItemManager>.Instance.RpcDrop(item, item.itemSpriteTransform.position,
            (Vector3)(Random.insideUnitCircle * (Range * Player.PlayerScaleController.PlayerScaleRatio)), 1f, 8f);
    }

    protected override void OnRpcRemove()
    {
        Player.PlayerRoll.OnRpcRoll -= OnRoll;
    }
}
}
