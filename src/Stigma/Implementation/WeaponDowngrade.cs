/*
 * Lowers the rank of the weapon each player holds in hand when the effect is applied, then counts
 * the objective as met one frame later. A weapon that is not the item in hand is skipped. A
 * DarkLegend weapon keeps its rank and shows NPC text, and a Common weapon wraps around to
 * DarkLegend. After a rank change, the item's sprite position is synced and the item is dropped
 * and picked up again by the same holder.
 */
using _02.Scripts.RealTime._33._Stigma;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using Data.Weapons;
using CyvaVan.Util.Preset;
using UnityEngine;

namespace Stigma.Implementation
{
    public class WeaponDowngrade : Stigma<int>
    {
        protected override string UpgradeId => "Stigma_WeaponDowngrade";
        protected override int InitialState => 1;

        /// <summary>
        /// The state starts at 1 and drops by one per application, so after one application it is 0
        /// and the objective is met.
        /// </summary>
        protected override bool ConditionObjective(int state)
        {
            return state <= 0;
        }
        
        protected override void OnCmdApply()
        {
            foreach (PlayerObjectController playerController in PlayerManager.Players)
            {
                // 1. 플레이어와 무기 확인
                Player player = playerController.Player;
                
                NetworkWeapon weapon = player.WeaponHandler.CurrentWeapon;
                
                if (weapon == null)
                {
                    continue;
                }
                
                // 2. 손에 무기가 들려있는지 확인
                Item holdingItem = player.ItemHolder.HoldingItem;
                
                // 손에 아이템이 없거나, 들고 있는 아이템이 무기가 아니면 패스 (장신구 등 보호)
                if (holdingItem == null || !holdingItem.Data.Type.HasFlagNonAlloc(global::Data.ItemType.Weapon))
                {
                    continue;
                }
                
                
                // 3. 랭크 확인
                WeaponRank currentRank = weapon.RankController.RankData.Rank.Value;

                // DarkLegend weapons are protected: text is shown and the rank stays as it is.
                if (currentRank == WeaponRank.DarkLegend)
                {
                    NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.transform.position, 
                        new LanguageNetworkString("Script_DevilWeaponProtect"), 2f);
                    continue;
                }
                
                if (currentRank == WeaponRank.Common)
                {
                    NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.transform.position, 
                        new LanguageNetworkString("Script_DevilUnderflow"), 2f);
                }

                // Ranks at or below Common wrap to DarkLegend. Other ranks step down by shifting
                // the rank's value right one bit, and a shift that reaches None falls back to
                // Common.
                WeaponRank nextRank = 
                    currentRank <= WeaponRank.Common ? WeaponRank.DarkLegend : (WeaponRank)((int)currentRank >> 1);

                if (nextRank == WeaponRank.None)
                {
                    nextRank = WeaponRank.Common;
                }
                
                // Only a changed rank is sent and the held item reset, so an unchanged weapon is
                // never dropped.
                if (nextRank != currentRank)
                {
                    weapon.RpcSetRank(nextRank);
                    
                    // 키보드는 이게 필요, 신형 그레네이드 런처는 필요없지만 신경 x
                    holdingItem.RpcSyncItemSpritePosition();
                    
                    // 손에 들린 아이템이 많이 꼬이는 문제 발견 하여서, 완화
                    holdingItem.Drop();
                    holdingItem.PickUp(player.ItemHolder);
                }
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
