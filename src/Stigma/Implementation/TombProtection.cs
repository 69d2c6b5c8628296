/*
 * Gives a player healing over time while they eat a tomb item. Applying the effect hooks the
 * start-eat event of each listed player that has a Player. When that player starts eating an item
 * with id Item_Tomb, an NPC line is shown; unless the player has the FoodFighter trait, their
 * eating is also slowed and a heal loop starts for them. Finishing, cancelling or letting go of
 * the item all go to one handler, which unhooks those events, removes the eat-speed modifier and
 * cancels the loop. The player-to-token-source map is what lets a running loop be found and
 * stopped for its player.
 */
using System.Collections.Generic;
using System.Threading;
using _02.Scripts.RealTime._33._Stigma;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using CyvaVan.Util.Preset;
using UnityEngine;

namespace Stigma.Implementation
{
    public class TombProtection : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_TombProtection";
        protected override bool InitialState => false;

        /// <summary>
        /// The objective counts as met only when the state is true, and it starts false.
        /// </summary>
        protected override bool ConditionObjective(bool state)
        {
            return state;
        }
        
        /// <summary>
        /// Holds one token source for each player whose heal loop is running. An entry is replaced
        /// on a new start and removed when eating ends or the effect is removed.
        /// </summary>
        private readonly Dictionary<Player, CancellationTokenSource> _playerCts = new();

        protected override void OnRpcApply()
        {
            foreach (PlayerObjectController playerController in PlayerManager.Players)
            {
                Player player = playerController.Player;
                if (player != null)
                {
                    player.ItemHolder.OnStartEatEvent += OnStartEat;
                }
            }
        }

        private void OnStartEat(object sender, ItemEventArgs e)
        {
            if(e.ItemHolder == null) return;
            
            Player player = e.ItemHolder.CurrentEntity as Player;
            
            if(player == null) return;
            
            Item item = e.Item;
            
            if(item.Data.Id != "Item_Tomb") return;
            
            // Npc전용 텍스트
            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(item.transform.position, 
                new LanguageNetworkString(LanguageManager.Text("Script_TombProtection")));
            
            // FoodFighter players still see the NPC line but get no slowdown and no healing.
            if (player.TraitHolder.IsHaveTrait("Trait_FoodFighter"))
            {
                return;
            }
            
            // Finishing the meal, cancelling it and letting go of the item all end the effect
            // through the same handler.
            player.ItemHolder.OnCancelEatEvent += OnCancelEat;
            player.ItemHolder.OnEatEvent += OnCancelEat;
            player.ItemHolder.OnClientUnHoldEvent += OnCancelEat;
            
            
            // Multiplies eat speed by 0.6 with this object as the source, so a speed of 1 becomes
            // 0.6. Later removal finds the modifier by that source.
            player.PlayerStat.EatSpeed.AddStatModifier(new StatModifierMultiplicative(source: this, 0.6f, StatOrderType.Multiplicative));
            
            // (안전장치) 만약 레퍼런스가 남아있다면 강제 정리
            if (_playerCts.TryGetValue(player, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
            }
            // 플레이어별 CancellationTokenSource 생성
            CancellationTokenSource playerCts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            // The source is linked to destroyCancellationToken, so the loop also stops when this
            // component is destroyed.
            _playerCts[player] = playerCts;

            
            // 플레이어용 힐 코루틴 시작
            HealPlayer(player, playerCts.Token).Forget();
        }
        
        /// <summary>
        /// Heals 5% of max health every 0.5 seconds until cancelled. With 200 max health that is 10
        /// per tick, or 20 per second. Cancellation ends the wait at the await, so no heal follows
        /// it.
        /// </summary>
        private async UniTask HealPlayer(Player player, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // 0.5초 대기
                await UniTask.WaitForSeconds(0.5f, cancellationToken: cancellationToken);
                
                if (player == null) return;
                
                player.TakeHeal(new HealEvent(
                    healer: player, 
                    healAmount: player.Stat.MaxHealth.Value * 0.05f, 
                    healTypes: HealEventTypes.DefaultHeal,
                    isDamageText: true,
                    isCalculatedOnStatics: true,
                    isProcessable: true
                ));
            }
        }

        private void OnCancelEat(object sender, ItemEventArgs e)
        {

            if(e.ItemHolder == null) return;
            
            Player player = e.ItemHolder.CurrentEntity as Player;
            
            if(player == null) return;
            
            player.ItemHolder.OnCancelEatEvent -= OnCancelEat;
            player.ItemHolder.OnEatEvent -= OnCancelEat;
            player.ItemHolder.OnClientUnHoldEvent -= OnCancelEat;
            
            player.PlayerStat.EatSpeed.RemoveStatModifierFromSource(this);
            
            // Cancel runs before Dispose so the waiting loop is woken by the cancellation.
            // Removing the entry lets a later start build a fresh source.
            if (_playerCts.TryGetValue(player, out var cts))
            {
                cts.Cancel();
                cts.Dispose();
                _playerCts.Remove(player);
            }
        }

        /// <summary>
        /// Unhooks every handler from each listed player and stops any heal loop still running for
        /// them.
        /// </summary>
        protected override void OnRpcRemove()
        {
            foreach (PlayerObjectController playerController in PlayerManager.Players)
            {
                Player player = playerController.Player;
                
                if (player != null)
                {
                    player.ItemHolder.OnStartEatEvent -= OnStartEat;
                    player.ItemHolder.OnCancelEatEvent -= OnCancelEat;
                    player.ItemHolder.OnEatEvent -= OnCancelEat;
                    player.ItemHolder.OnClientUnHoldEvent -= OnCancelEat;
                    
                    if (_playerCts.TryGetValue(player, out var cts))
                    {
                        cts.Cancel();
                        cts.Dispose();
                        _playerCts.Remove(player);
                    }
                }
            }
        }
    }
}
