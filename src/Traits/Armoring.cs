/*
 * On each roll, the server may spawn an "Item_Tshrit" item and throw it out near the player, with
 * the odds set by Chance through the player's luck check. A ShieldTraitHelper lives for the
 * trait's lifetime, created on apply and disposed on removal.
 */
using Mirror;
using Traits;
using UnityEngine;

namespace Traits
{
public class Armoring : Traits.Trait
{
   
    private Helpers.ShieldTraitHelper _shieldTraitHelper;

    private float Chance => Data.Params[0];
    private float Range => Data.Params[1];
    
    protected override void OnRpcApply()
    {
        Player.PlayerRoll.OnRpcRoll += OnRoll;
        _shieldTraitHelper = Helpers.ShieldTraitHelper.Create(this, Player);
        _shieldTraitHelper.RpcApply();
    }

    private void OnRoll(Vector3 vector)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        if (!Player.Stat.IsLucky(Player, Chance))
        {
            return;
        }
        NetworkSingleton<NPCTextManager>.Instance.CreateNPCText((Vector3)Player.CenterPos, new CyvaVan.Util.Preset.LanguageNetworkString("Script_Armor"), NPCTextType.Shout);

        var item = CyvaVan.Data.Database.Search<Data.Items.Item>("Item_Tshrit").Spawn(Player.CenterPos, Quaternion.identity, float.NaN, ItemSpawnType.Trait);
        // Set to not grounded before the drop begins.
        item.IsGrounded = false;
        
        this.TriggerActivateTraitServer();
        // The landing offset lies within a circle of radius Range scaled by player size: Range 2
        // at a ratio of 1.5 allows up to 3 units.
        NetworkSingleton<ItemManager>.Instance.RpcDrop(item, item.itemSpriteTransform.position,
            (Vector3)(Random.insideUnitCircle * (Range * Player.PlayerScaleController.PlayerScaleRatio)), 1f, 8f);
    }

    protected override void OnRpcRemove()
    {
        Player.PlayerRoll.OnRpcRoll -= OnRoll;
        
        _shieldTraitHelper.Dispose();
    }
}
}
