/*
 * Sword variant that may summon monsters around the player on the server at the start of each
 * attack. The roll is skipped while the player has the Production state, and succeeds per IsLucky
 * with chance 10. A success spawns one or two pooled spawners in a ring around the player. The
 * spawners are either all necromancy (70%) or all conjuring, with a random monster id for each.
 */
using Types;
using KBCore.Refs;
using LastingEffects;
using Attacks;
using HUD.Simulate;
using CyvaVan.Util;
using Mirror;
using Traits;
using Floor;   
using UnityEngine;
using Random = UnityEngine.Random;

namespace Items
{
    public class DevilScyth : Sword
    {
        private const float LuckyChance = 10f;
        private const float SpawnRange = 2f;

        private static readonly LazyResource<ConjuringSpawner> ConjuringSpawnerPrefab =
            new("Network/Traits/Conjuring/ConjuringSpawner");

        private static readonly LazyResource<NecromancySpawner> NecromancySpawnerPrefab =
            new("Network/Traits/Necromancy/NecromancySpawner");

        private readonly string[] OverworldMonsterIds =
        {
            "Entity_MeleeMonster_03",
            "Entity_MiniMonster_32",
        };

        private static readonly string[] UnderworldConjuringMonsterIds =
        {
            "Entity_HellMeleeMonster_221",
            "Entity_HellMeleeMonster2_223",
            "Entity_HellMiniMonster_222",
        };

        private static readonly string[] NecromancyMonsterIds =
        {
            "Entity_HellMeleeMonster_221",
            "Entity_HellMeleeMonster2_223",
            "Entity_HellMiniMonster_222",
        };

        /// <summary>
        /// Duration and speed multiplier handed to every necromancy spawner along with the monster
        /// id and the player.
        /// </summary>
        private const float NecromancyDuration = 30f;
        private const float NecromancySpeedMultiplier = 1f;

        public override void OnAttackStart()
        {
            base.OnAttackStart();
            if (!NetworkServer.active)
                return;

            if (Player == null)
                return;

            if (Player.State.HasState(PlayerState.Production))
                return;

            if (!Player.Stat.IsLucky(Player, LuckyChance))
                return;

            // The integer overload excludes the maximum, so count is 1 or 2.
            var count = Random.Range(1, 3);
            // Rolled once, so every spawner from one attack is the same kind.
            var preferNecromancy = Random.value < 0.7f;

            for (var i = 0; i < count; i++)
            {
                var randomDir = Random.insideUnitCircle.normalized;
                // Distance from CenterPos is uniform in 0.5 to SpawnRange, for example 1.2 units
                // along a random unit direction.
                var spawnPos = Player.CenterPos + randomDir * Random.Range(0.5f, SpawnRange);
                if (preferNecromancy) SpawnNecromancy(spawnPos);
                else SpawnConjuring(spawnPos);
            }
        }

        private void SpawnConjuring(Vector2 spawnPos)
        {
            // Underworld monsters are used only when the Underworld singleton exists and reports
            // the underworld as current; otherwise the overworld list is used.
            var monsterIds =
                NetworkSingleton<Underworld>.IsExist && NetworkSingleton<Underworld>.Instance.IsUnderworld.CurrentValue
                    ? UnderworldConjuringMonsterIds
                    : OverworldMonsterIds;
            var monsterId = monsterIds[Random.Range(0, monsterIds.Length)];
            var spawner = NetworkPoolManager.Get(ConjuringSpawnerPrefab.Value, spawnPos, Quaternion.identity);
            spawner.SetId(monsterId);
        }

        private void SpawnNecromancy(Vector2 spawnPos)
        {
            var monsterId = NecromancyMonsterIds[Random.Range(0, NecromancyMonsterIds.Length)];
            var spawner = NetworkPoolManager.Get(NecromancySpawnerPrefab.Value, spawnPos, Quaternion.identity);
            spawner.Initialize(monsterId, NecromancyDuration, NecromancySpeedMultiplier, Player);
        }
    }
}
