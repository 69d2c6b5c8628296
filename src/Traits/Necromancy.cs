/*
 * On the server, watches kills by the owning player and, for a fixed list of monster ids, may
 * raise copies of the slain monster through pooled spawner objects. Kill listening is bound on
 * apply and unbound on remove. A static entity list shared by all instances is checked, so listed
 * entities are skipped.
 */
using System.Collections.Generic;
using CyvaVan.Util;
using CyvaVan.Util.Event;
using CyvaVan.Util.Singleton;
using Utils;
using ZLinq;
using Data;
using UnityEngine;

namespace Traits
{
    public class Necromancy : Trait
    {
        /// <summary>
        /// Static, so shared by every Necromancy instance; an entity found here is never raised by
        /// this handler.
        /// </summary>
        private static readonly List<Entity> NecromancyEntities = new();

        private static readonly LazyResource<NecromancySpawner> NecromancySpawner = new("Network/Traits/Necromancy/NecromancySpawner");

        private readonly string[] _ableMonsterIds =
        {
            "Entity_MeleeMonster_03",
            "Entity_ProjectileMonster_04",
            "Entity_GrassMonster_07",
            "Entity_MiniMonster_32",
            "Entity_MeleeMonster2_132",
            "Entity_StoneMonster_139",
            "Entity_StoneMeleeMonster_140",
            "Entity_SmallMoleMonster_141",
            "Entity_PotatoMonster_147",
            "Entity_ZombieMeleeMonster_164",
            "Entity_ZombieMeleeMonster2_165",
            "Entity_HellMeleeMonster_221",
            "Entity_HellMeleeMonster2_223",
            "Entity_HellMiniMonster_222",
        };

        /// <summary>
        /// Params layout: [0] speed multiplier, [1] duration, [2] count, [3] chance. The first
        /// three are forwarded to each spawner's Initialize.
        /// </summary>
        private float EntitySpeedMultiplier => Data.Params[0];

        private float EntityDuration => Data.Params[1];

        private float EntityCount => Data.Params[2];

        private float Chance => Data.Params[3];

        protected override void OnCmdApply()
        {
            LivingEntityManager.OnServerKill += OnServerKill;
        }

        protected override void OnCmdRemove()
        {
            LivingEntityManager.OnServerKill -= OnServerKill;
        }

        private void OnServerKill(AttackEvent attackEvent)
        {
            // Only kills made by this trait's owner count.
            if (attackEvent.attacker != Player)
                return;

            var entity = attackEvent.target;

            if (!entity.Data.EntityType.HasFlagNonAlloc(EntityType.Monster))
                return;

            if (!_ableMonsterIds.AsValueEnumerable().Contains(entity.Data.Id))
                return;

            if (NecromancyEntities.Contains(entity))
                return;

            // The luck roll happens before the production-state check, so a roll is spent even
            // when that state then cancels the spawn.
            if (!Player.Stat.IsLucky(Player, Chance))
                return;

            if (Player != null && Player.State.HasState(PlayerState.Production))
                return;

            this.TriggerActivateTraitServer();
            // Count times multiplier is a float, so the loop runs until i reaches it. Count 2 with
            // multiplier 1.5 gives 3 spawns (0, 1, 2 are below 3.0), and count 1 with 1.5 gives 2
            // spawns (0 and 1 are below 1.5).
            for (var i = 0; i < EntityCount * Helpers.FriendHelper.GetFriendCountMultiplier(Player); i++)
            {
                // Each spawner sits at a random point within one unit of the dead monster.
                var spawnPosition = (Vector2)entity.transform.position + Random.insideUnitCircle;

                NetworkPoolManager.Get(NecromancySpawner.Value, spawnPosition, Quaternion.identity).Initialize(
                    entity.Data.Id, EntityDuration, EntitySpeedMultiplier, Player);
            }
        }
    }
}
