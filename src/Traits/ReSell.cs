/*
 * Gives a server-side chance, each time the player eats an item, to drop ore at the player's feet.
 * The player is subscribed to the eat event when the trait is applied and unsubscribed when it is
 * removed. The jackpot roll comes first, and a hit spawns an effect and a delayed burst of three
 * ores; only when that roll misses is the normal chance rolled, and a hit there spawns one ore.
 * Every ore dropped adds one Mine score.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

namespace Traits
{
    public partial class ReSell : Trait
    {
        /// <summary>
        /// Chance of the single-ore drop, read from the first trait parameter and passed to
        /// IsLucky.
        /// </summary>
        private float Chance => Data.Params[0];
        /// <summary>
        /// Chance of the three-ore jackpot, read from the second trait parameter; it is rolled
        /// before Chance.
        /// </summary>
        private float JackpotChance => Data.Params[1];

        private LazyAddressable<GameObject> _jackPotEffect = new("JackpotEffect");

        protected override void OnRpcApply()
        {
            Player.ItemHolder.OnEatEvent += OnEat;
        }

        private async UniTask DropJackpotOresAsync()
        {
            // With Trait_Miner, Random.Range(1, 3) returns 1 or 2, so traitChance is i % 1 = 0 or
            // i % 2, giving 0, 1, 0 across the three ores; without it, traitChance is always 0.
            for (int i = 0; i < 3; i++)
            {
                Tutorials.RewordItem spawnItem = new Tutorials.RewordItem()
                {
                    id = "Item_OreItem",
                    count = 1,
                    traitChance = Owner.IsHaveTrait("Trait_Miner", true) ? i % UnityEngine.Random.Range(1, 3) : 0,
                };

                GameStatistic.AddScore(Player, StatisticType.Mine);
                // The ores drop 0.2 seconds apart, and the delay stops if the trait's token is
                // cancelled.
                await UniTask.Delay(TimeSpan.FromSeconds(0.2f), cancellationToken: TraitCancellationToken);
                ItemManager.Instance.DropItem(spawnItem, Player.PlayerFootTransform.position,itemSpawnType: ItemSpawnType.Trait);
            }
        }

        private void OnEat(object sender, ItemEventArgs e)
        {
            // Ore spawning and scoring happen only on the server.
            if (!NetworkServer.active) return;

            // A jackpot returns early, so one meal never produces both the jackpot and the single
            // ore.
            if (Player.Stat.IsLucky(Player, JackpotChance))
            {
                EffectManager.Instance.CreateEffect(_jackPotEffect.Value,Player.CenterPos, Quaternion.identity, followTarget:Player.Center.gameObject);
                this.TriggerActivateTraitServer();
                DropJackpotOresAsync().Forget();
                return;
            }
            
            if (Player.Stat.IsLucky(Player, Chance))
            {
                Data.Items.Item oreItem = Database.Search<Data.Items.Item>("Item_OreItem");
                oreItem.Spawn(Player.PlayerFootTransform.position, Quaternion.identity, float.NaN, ItemSpawnType.Trait);
                GameStatistic.AddScore(Player, StatisticType.Mine);
                
                this.TriggerActivateTraitServer();
                return;
            }
        }

        protected override void OnRpcRemove()
        {
            Player.ItemHolder.OnEatEvent -= OnEat;
        }
    }
}
