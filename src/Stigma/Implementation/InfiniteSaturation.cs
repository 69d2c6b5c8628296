/*
 * Turns every changeable item in the world into bread, then spends its single charge. OnRpcApply
 * starts one conversion task per item, plus a decrement one frame later that moves ConditionState
 * from 1 to 0. Each task waits one second and does work only where NetworkServer is active.
 */
namespace Stigma.Implementation
{
    using Cysharp.Threading.Tasks;
    using CyvaVan.Data;
    using Mirror;
    using UnityEngine;
    
    public class InfiniteSaturation : Stigma<int>
    {
        protected override string UpgradeId => "Stigma_InfiniteSaturation";
        protected override int InitialState => 1;

        protected override void OnRpcApply()
        {
            foreach (var item in ItemManager.Items)
            {
                if (item.Data.Interaction.IsImmediatelyChangeable == false || item.id == "Item_Bread")
                {
                    continue;
                }
                
                ChangeItemAsync(item).Forget();
            }
            
            DecreaseConditionStateDelayed().Forget();
        }

        private static async UniTask ChangeItemAsync(Item item)
        {
            await UniTask.Delay(1000);
            
            if (!NetworkServer.active)
            {
                return;
            }

            // The item may have been removed, or already turned into bread, during the one-second
            // wait, so both are checked again.
            if (!ItemManager.IsRegistered(item))
            {
                return;
            }
            
            if (item.id == "Item_Bread")
            {
                return;
            }
            
            if (NetworkSingleton<EffectManager>.IsExist)
            {
                NetworkSingleton<EffectManager>.Instance.RpcCreateDevilEffect(item.transform.position, Vector3.zero);
            }
            
            var itemSo = Database.Search<Data.Items.Item>("Item_Bread");

            var spawnItem = itemSo.Spawn(item.transform.position, Quaternion.identity, spawnType: ItemSpawnType.Trait);
            // The holder is read before Drop and Remove so the new bread can be handed to whoever
            // held the original. An item lying on the ground is simply replaced in place.
            var holder = item.Holder;
            if (holder != null)
            {
                item.Drop();
            }
            item.Remove();
            if (holder != null)
            {
                spawnItem.PickUp(holder);
            }
        }
        
        private async UniTaskVoid DecreaseConditionStateDelayed()
        {
            await UniTask.DelayFrame(1);
            ConditionState--;
        }

        protected override bool ConditionObjective(int state)
        {
            return state <= 0;
        }
    }
}
