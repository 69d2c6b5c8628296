/*
 * Raises the rank of the weapon each player is holding, then spends the stigma's single charge.
 * For each player with a current weapon, a held Weapon-type item and a rank below Mystic,
 * OnCmdApply works out a higher rank, sends it through RpcSetRank, plays an effect at the player's
 * feet and re-holds the item. A decrement one frame later takes ConditionState from its initial 1
 * to 0, which ConditionObjective counts as done.
 */
using System;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using UnityEngine;

namespace Stigma.Implementation
{
    using Data;
    
    public class HeavenlySmelting : Stigma<int>
    {
        protected override string UpgradeId => "Stigma_HeavenlySmelting";
        protected override int InitialState => 1;
        protected override bool ConditionObjective(int state) => state <= 0;

        protected override void OnCmdApply()
        {
            foreach (var playerController in PlayerManager.Players)
            {
                var player = playerController.Player;

                var networkWeapon = player.WeaponHandler.CurrentWeapon;
                if (networkWeapon == null)
                {
                    continue;
                }
                
                var item = player.ItemHolder.HoldingItem;
                if (item == null || !item.Data.Type.HasFlagNonAlloc(ItemType.Weapon))
                {
                    continue;
                }

                var currentRank = networkWeapon.RankController.RankData.Rank.Value;
                if (currentRank >= WeaponRank.Mystic) // max rank
                {
                    continue;
                }
                
                // Shifting the rank's numeric value left by one bit doubles it. The two checks
                // below then clamp the result so it never goes above Mystic and never lands below
                // Legendary, so any lower rank jumps straight to Legendary.
                var nextRank = (WeaponRank)(((int)currentRank) << 1);
                
                if (nextRank > WeaponRank.Mystic)
                {
                    nextRank = WeaponRank.Mystic;
                }
                
                if (nextRank <= WeaponRank.Legendary)
                {
                    nextRank = WeaponRank.Legendary;
                }
                
                if (nextRank == currentRank)
                {
                    continue;
                }

                networkWeapon.RpcSetRank(nextRank);
                NetworkSingleton<EffectManager>.Instance.CreateAngelEffect(player.PlayerFootTransform.position, Vector3.zero);
                
                // Dropping the item and picking it back up into the same ItemHolder sends it
                // through the hold path again after the rank change.
                item.RpcSyncItemSpritePosition();
                item.Drop();
                item.PickUp(player.ItemHolder);
            }
            
            DecreaseConditionStateDelayed().Forget();
        }
        
        private async UniTaskVoid DecreaseConditionStateDelayed()
        {
            await UniTask.DelayFrame(1);
            ConditionState--;
        }
    }
}
