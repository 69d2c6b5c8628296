/*
 * Turns a damageable item into a mineable ore that breaks in stages, with one sprite per stage. On
 * the server, stat initialization scales max health for waves or the underworld and splits it
 * evenly across the sprites. Each damage hit then works out how many stage thresholds it crosses.
 * For each crossing it advances the sprite on clients and hands an ore drop to the shared drop
 * processor. Reaching the last stage drops once more and raises the hit's damage to the remaining
 * health, so the ore is destroyed. Spawning and despawning both put the ore back on its first
 * sprite.
 */
using System;
using System.Runtime.CompilerServices;
using Data;
using CyvaVan.Data;
using CyvaVan.Data.Localization;
using Scripts.Util;
using Mirror;
using TextCreateMod;
using Tutorials;
using Unity.Mathematics;
using UnityEngine;

namespace InGameEvent.Item
{
    [RequireComponent(typeof(BreakHandle))]
    public class OreItem : DamagedItemEvent, IOreDropper
    {
        /// <summary>
        /// Static, so every ore shares one processor; each stage drop passes through it with the
        /// entity, the attack and a callback that performs the drop.
        /// </summary>
        public static readonly Processor<Entity, AttackEvent> DropHandleProcessor = new Processor<Entity, AttackEvent>();
        [SerializeField] private float spawnRadius = 0.6f;
        [SerializeField] private Sprite[] oreSprites;
        /// <summary>
        /// Health per sprite stage, e.g. 100 max health over 4 sprites gives 25; it is set only on
        /// the server once stats are initialized.
        /// </summary>
        private float _dividedHealth;
        private int _mineOreExpAmount;
        /// <summary>
        /// Current stage sprite index; it is set to the sprite count once the ore breaks, which
        /// stops both stage checks on later hits.
        /// </summary>
        private int _spriteIndex;

        protected override void Awake()
        {
            base.Awake();
            _mineOreExpAmount = Database.Search<ExpTable>("ExpTable_Ore_Mine").ExpAmount;
            ItemLivingEntity.OnStatInitialized += OnStatInitialized;
        }

        private void OnStatInitialized()
        {
            if (!NetworkServer.active) return;
            if (NetworkSingleton<WaveManager>.IsExist)
            {
                // The wave's boss multiplier for the current player count is capped at 5; without
                // a matching entry, health stays unscaled.
                if (NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.Data.BossMaxHealthMultiplier.TryGetValue(PlayerManager.RoomPlayerCount, out var mult))
                    ItemLivingEntity.Stat.MaxHealth.AddStatModifier(new StatModifierMultiplicative(this, Mathf.Min(5, mult)));
            }
            else if (NetworkSingleton<Floor.Underworld>.IsExist) ItemLivingEntity.Stat.MaxHealth.AddStatModifier(new StatModifierMultiplicative(this, 5));
            // Computed after the modifiers so the stages split the scaled max health.
            _dividedHealth = ItemLivingEntity.Stat.MaxHealth.Value / oreSprites.Length;
            
        }

        private void Reset()
        {
            _spriteIndex = 0;
            Item.ItemSprite.sprite = oreSprites[_spriteIndex];
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(transform.position, spawnRadius);
        }

        protected override void OnPickup(object sender, ItemEventArgs e)
        {
        }

        protected override void TakeDamagePreProcessor(AttackEvent attackEvent)
        {
            if (NetworkServer.active)
            {
                // Explosions deal four times the damage, both in the local copy used for the stage
                // maths and in the event applied afterward.
                var hitDamage = attackEvent.damage;
                if (attackEvent.damageType.HasAnyFlag(DamageType.Explosion))
                {
                    hitDamage *= 4;
                    attackEvent.damage *= 4;
                }
                
                // Damage taken including this hit. Example: with 100 max health, 25 per stage,
                // full health and a 60 hit, 60 crosses 25 and 50 but not 75, so the loop advances
                // two stages and queues two drops.
                var damageTaken = ItemLivingEntity.Stat.MaxHealth.Value - (ItemLivingEntity.Health - hitDamage);
                while (damageTaken >= (_spriteIndex + 1) * _dividedHealth && _spriteIndex < oreSprites.Length)
                {
                    _spriteIndex++;

                    // ChangeSprite is a ClientRpc, so sprite changes run on clients; the bound
                    // check keeps the index inside the array after the final increment.
                    if (_spriteIndex < oreSprites.Length)
                    ChangeSprite(_spriteIndex);
                    DropHandleProcessor.Process(ItemLivingEntity, attackEvent, (entity, evt) =>
                    {
                        var item = Database.Search<Data.Items.Item>($"Item_OreItem");
                        if (evt.attacker is null) return;
                        DropOre(evt.attacker, item.TraitChance / 100f);
                    });


                    if (attackEvent.attacker is global::Player player)
                    {
                        GameStatistic.AddScore(player, StatisticType.Mine, 1f);
                        if (player.connectionToClient != null)
                            TargetMarkMineTutorial(player.connectionToClient);
                    }
                }

                // Reaching the last sprite, even within this same hit, breaks the ore: one more
                // drop and score, then damage is raised to the remaining health so this hit kills
                // it.
                if (_spriteIndex == oreSprites.Length - 1)
                {
                    DropHandleProcessor.Process(ItemLivingEntity, attackEvent, (entity, evt) =>
                    {
                        var item = Database.Search<Data.Items.Item>($"Item_OreItem");
                        if (evt.attacker is null) return;
                        DropOre(evt.attacker, item.TraitChance / 100f);
                    });


                    if (attackEvent.attacker is global::Player player2)
                    {
                        GameStatistic.AddScore(player2, StatisticType.Mine, 1f);
                        if (player2.connectionToClient != null)
                            TargetMarkMineTutorial(player2.connectionToClient);
                    }
                    _spriteIndex = oreSprites.Length;
                    attackEvent.damage = ItemLivingEntity.Health;
                }
            }
            
            base.TakeDamagePreProcessor(attackEvent);
        }

        public void DropOre(Entity expTarget, float traitChance, int count = 1)
        {
            for (var i = 0; i < count; i++)
            {
                // Each drop lands near the sprite within spawnRadius; if this ore already has a
                // trait, the drop's trait chance is 1 instead of the given one.
                var rewordItem = new RewordItem
                {
                    id = "Item_OreItem",
                    count = 1,
                    traitChance = Item.IsHaveTrait ? 1f : traitChance
                };
                NetworkSingleton<ItemManager>.Instance.DropItem(
                    rewordItem,
                    Item.itemSpriteTransform.position,
                    spawnRadius,
                    itemSpawnType: ItemSpawnType.Drop);
            }
        }
        
        [TargetRpc]
        private void TargetMarkMineTutorial(NetworkConnectionToClient conn) // 플레이어가 광석 채집에 참여했는지 튜토리얼 체크
        {
            TutorialActionTracker.MarkCompleted(TutorialAction.Mine);
        }

        [ClientRpc]
        private void ChangeSprite(int index)
        {
            Item.ItemSprite.sprite = oreSprites[index];
        }

        public override void OnSpawned()
        {
            base.OnSpawned();
            // Resetting on both spawn and despawn makes each appearance start at the first stage
            // sprite.
            Reset();
        }

        public override void OnDespawned()
        {
            base.OnDespawned();
            Reset();
        }
    }
}
