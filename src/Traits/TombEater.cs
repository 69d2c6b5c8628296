/*
 * When the player eats a tomb item, the server shows a random welcome line and scatters healing
 * drops around the player. Each drop is a heal potion picked from the active item badges, or a
 * small heal potion if none match. With the cheer trait, any pick other than the big potion
 * becomes an energy drink.
 */
using Mirror;
using UnityEngine;
using Data.Items;
using CyvaVan.Data;
using CyvaVan.Util;
using CyvaVan.Util.Preset;

namespace Traits
{
    public class TombEater : Trait
    {
        private float DropCount => Data.Params[0];

        protected override void OnRpcApply()
        {
            if (Player == null)
                return;
            Player.ItemHolder.OnEatEvent += OnEat;
        }

        private void OnEat(object sender, ItemEventArgs e)
        {
            // Drops and text are created only on the server; clients ignore the event.
            if (!NetworkServer.active)
                return;
            if (e.Item.Data.Id != "Item_Tomb")
                return;
            if (Player == null)
                return;

            this.TriggerActivateTraitServer();

            // Integer Random.Range excludes its upper bound, so r is 0 to 3 and selects one of
            // four welcome lines.
            int r = Random.Range(0, 4);
            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(Player.CenterPos,
                new LanguageNetworkString($"Script_Welcome{r}"), 2f);

            // DropCount sets the total drop count: DropCount - 1 items scatter widely, then one lands
            // close. With DropCount of 3, two wide drops and one close.
            for (int i = 0; i < DropCount - 1f; i++)
            {
                SpawnItem(2.2f, Player.CenterPos);
            }

            SpawnItem(0.4f, Player.CenterPos);
        }

        private void SpawnItem(float range, Vector2? position)
        {
            var spawnItemId = "Item_SmallHealPotion";
            var haveIotems = NetworkSingleton<BadgeHolder>.Instance.ActiveItemBadges()
                .FindAll(x => x.Contains("HealPotion"));

            if (haveIotems.Count > 0)
                spawnItemId = haveIotems[Random.Range(0, haveIotems.Count)];

            // The big heal potion is kept even with the cheer trait; every other pick is swapped
            // for an energy drink.
            if (Player.TraitHolder.IsHaveTrait("Trait_Cheer") && spawnItemId != "Item_BigHealPotion")
            {
                spawnItemId = "Item_EnergyDrink";
            }

            var itemData = Database.Search<Data.Items.Item>(spawnItemId);

            var item = itemData.Spawn(position ?? Vector2.zero, Quaternion.identity, float.NaN, ItemSpawnType.Trait);
            // The item starts airborne and is tossed from its sprite position by a random offset
            // of at most range.
            item.IsGrounded = false;
            NetworkSingleton<ItemManager>.Instance.RpcDrop(item, item.itemSpriteTransform.position,
                Random.insideUnitCircle * range);
        }

        protected override void OnRpcRemove()
        {
            if (Player == null)
                return;
            Player.ItemHolder.OnEatEvent -= OnEat;
        }
    }
}
