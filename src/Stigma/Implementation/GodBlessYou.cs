/*
 * While applied, newly registered potion or explosive items turn into devil bombs after one
 * second. Apply subscribes a static handler to item registration and remove unsubscribes it. The
 * handler filters on the server, and the async step swaps the item and hands the bomb to whoever
 * held the original.
 */
using System;
using Cysharp.Threading.Tasks;
using Data;
using Data.Items;
using CyvaVan.Data;
using Mirror;
using PlayerProperty;
using UnityEngine;

namespace Stigma.Implementation
{
    public class GodBlessYou : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_GodBlessYou";
        protected override bool InitialState => false;

        protected override bool ConditionObjective(bool state) => state;

        protected override void OnCmdApply()
        {
            ItemManager.OnItemRegistered += OnItemRegistered;
        }

        static void OnItemRegistered(Item item)
        {
            if (!NetworkServer.active) return;
            if (!NetworkSingleton<BadgeHolder>.IsExist) return;

            if (item.Data.Interaction.IsChangeable == false) return;
            // Devil bombs are never converted, so a spawned replacement cannot start another swap.
            if (item.id == "Item_DevilBomb") return;

            if (!item.Type.HasAnyFlag(ItemType.Potion | ItemType.Explosive)) return;
            ChangeItemAsync(item).Forget();
        }

        static async UniTask ChangeItemAsync(Item item)
        {
            await UniTask.Delay(1000);
            // The item may have been removed during the delay. An unregistered item is left alone.
            if (ItemManager.IsRegistered(item) == false) return;

            if (NetworkSingleton<EffectManager>.IsExist)
            {
                NetworkSingleton<EffectManager>.Instance.RpcCreateDevilEffect(item.transform.position, Vector3.zero);
            }

            var newItem = Database.Search<Data.Items.Item>("Item_DevilBomb").Spawn(item.transform.position, Quaternion.identity, 0f, ItemSpawnType.Trait);

            if (item.Holder != null)
            {
                var holder = item.Holder;
                // The original is dropped first, so the holder is free to pick up the bomb before
                // the original is removed.
                item.Drop();
                newItem.PickUp(holder);
            }
            item.Remove();
        }

        protected override void OnCmdRemove()
        {
            ItemManager.OnItemRegistered -= OnItemRegistered;
        }
    }
}
