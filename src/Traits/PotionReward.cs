/*
 * Gives the player a chance to drop a potion where an enemy they killed falls. Apply and remove
 * subscribe and unsubscribe a death-event handler. The handler runs its checks on the server, then
 * spawns the item and throws it with a random offset.
 */
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;
using ItemData = Data.Items.Item;

namespace Traits
{
    public class PotionReward : Trait
    {
        float Chance => Data.Params[0];
        float Range => Data.Params[1];

        protected override void OnCmdApply()
        {
            GameEvent.Subscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
        }

        private void OnDeath(InGameEvent.LivingEntity.DeathEvent deathEvent)
        {
            if (!NetworkServer.active) return;
            if (!Player) return;
            if (!deathEvent.Attacker) return;
            if (deathEvent.Attacker != Player) return;
            // The luck roll with Chance runs before the enemy-type check, so non-enemy kills also
            // use up a roll.
            if (!Player.Stat.IsLucky(Player, Chance)) return;

            Entity target = deathEvent.Target;

            if(!EntityType.Enemy.HasFlagNonAlloc(target.Data.EntityType)) return;
            TriggerActivateTraitServer();

            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(target.CenterPos, new LanguageNetworkString("Script_PotionSpawn"), NPCTextType.Shout);
            // Owning Trait_Cheer swaps the heal potion for an energy drink; both spawn at the
            // target's centre.
            var item = (Player.TraitHolder.IsHaveTrait("Trait_Cheer", true)
                ? CyvaVan.Data.Database.Search<ItemData>("Item_EnergyDrink")
                : CyvaVan.Data.Database.Search<ItemData>("Item_HealPotion")).Spawn(target.CenterPos, Quaternion.identity, float.NaN, ItemSpawnType.Trait);
            item.IsGrounded = false;
            // insideUnitCircle scaled by Range gives an offset up to Range long, e.g. Range 2
            // throws up to 2 units away.
            NetworkSingleton<ItemManager>.Instance.RpcDrop(item, item.itemSpriteTransform.position, Random.insideUnitCircle * Range);
        }

        protected override void OnCmdRemove()
        {
            GameEvent.Unsubscribe<InGameEvent.LivingEntity.DeathEvent>(OnDeath);
        }
    }
}
