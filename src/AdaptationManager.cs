/*
 * Works out a difficulty level from save progress and, on the server, turns off some traits and a
 * spawner entry to match that level. The level comes from the local save flags in bot mode. In
 * multiplayer it comes from one level per connection, gathered through RegisterPlayerLevel.
 * InitializeForGame must run first in each game, because it puts back any trait flags that an
 * earlier game changed. OriginalTraitEnabled holds the trait values from before any change so they
 * can be restored. OnDayCleared only moves the save flags forward; the new level takes effect at
 * the next initialization.
 */
using System.Collections.Generic;
using Data.Traits;
using InGameEvent.UnderworldEvent;
using CyvaVan.Data;
using Mirror;
using UnityEngine;

public static class AdaptationManager
{
    /// <summary>
    /// A dayIndex of 4 or more counts as clearing Day 5, and 9 or more counts as clearing Day 10.
    /// </summary>
    private const int Day5Index = 4;
    private const int Day10Index = 9;

    /// <summary>
    /// Keeps the IsEnabled value a trait had before its first disable; later applies never
    /// overwrite it, so a restore always returns the value from before any change.
    /// </summary>
    private static readonly Dictionary<string, bool> OriginalTraitEnabled = new();
    /// <summary>
    /// Keyed by connection id, so a repeated registration replaces the old value and the count
    /// still tracks distinct connections.
    /// </summary>
    private static readonly Dictionary<int, AdaptationLevel> PlayerLevels = new();

    public static AdaptationLevel CurrentLevel { get; private set; } = AdaptationLevel.Normal;
    public static bool IsActive => CurrentLevel != AdaptationLevel.Normal;

    private const string DarkFlowerSpawnerId = "Spawner_DarkFlower";

    public static void InitializeForGame()
    {
        // Restoring before anything else keeps traits disabled in an earlier game from carrying
        // into this one.
        RestoreTraitEffects();
        PlayerLevels.Clear();

        if (PlayerManager.IsBotMode)
        {
            DetermineLevel();

            // Clients still compute the level but leave trait and spawner data alone.
            if (!NetworkServer.active) return;

            ApplyTraitEffects();
            ApplySpawnerEffects();
            Debug.Log($"[AdaptationManager] Level: {CurrentLevel}, IsActive: {IsActive}, IsBotMode: true");
        }
        else
        {
            // Stays Normal, with no effects, until every room player has registered a level.
            CurrentLevel = AdaptationLevel.Normal;
            Debug.Log("[AdaptationManager] Multiplayer: waiting for player adaptation levels");
        }
    }

    /// <summary>
    /// Day 10 cleared gives Normal, only Day 5 cleared gives Level2, and neither gives Level1; this
    /// is the same mapping DetermineLevel uses.
    /// </summary>
    public static AdaptationLevel GetLocalLevel()
    {
        var saveData = GameSaveData.Current;
        if (saveData.Day10Cleared) return AdaptationLevel.Normal;
        if (saveData.Day5Cleared) return AdaptationLevel.Level2;
        return AdaptationLevel.Level1;
    }

    public static void RegisterPlayerLevel(int connectionId, AdaptationLevel level)
    {
        PlayerLevels[connectionId] = level;
        Debug.Log($"[AdaptationManager] Player {connectionId} level: {level} ({PlayerLevels.Count}/{PlayerManager.RoomPlayerCount})");

        // With 2 of 3 players registered this returns; the third registration triggers the
        // decision.
        if (PlayerLevels.Count < PlayerManager.RoomPlayerCount) return;

        DetermineLevelFromPlayers();

        if (!NetworkServer.active) return;

        ApplyTraitEffects();
        ApplySpawnerEffects();
        Debug.Log($"[AdaptationManager] Multiplayer final level: {CurrentLevel}, IsActive: {IsActive}");
    }

    private static void DetermineLevelFromPlayers()
    {
        // Any single Normal player makes the whole room Normal; otherwise the greatest level in
        // enum order wins.
        var highestLevel = AdaptationLevel.Level1;
        foreach (var level in PlayerLevels.Values)
        {
            if (level == AdaptationLevel.Normal)
            {
                CurrentLevel = AdaptationLevel.Normal;
                return;
            }

            if (level > highestLevel)
                highestLevel = level;
        }

        CurrentLevel = highestLevel;
    }

    private static void DetermineLevel()
    {
        var saveData = GameSaveData.Current;

        if (saveData.Day10Cleared)
            CurrentLevel = AdaptationLevel.Normal;
        else if (saveData.Day5Cleared)
            CurrentLevel = AdaptationLevel.Level2;
        else
            CurrentLevel = AdaptationLevel.Level1;
    }

    /// <summary>
    /// Flags only go from false to true; a dayIndex of 9 sets both flags in one call. CurrentLevel
    /// is not changed here.
    /// </summary>
    public static void OnDayCleared(int dayIndex)
    {
        var saveData = GameSaveData.Current;
        var changed = false;

        if (dayIndex >= Day5Index && !saveData.Day5Cleared)
        {
            saveData.Day5Cleared = true;
            changed = true;
        }

        if (dayIndex >= Day10Index && !saveData.Day10Cleared)
        {
            saveData.Day10Cleared = true;
            changed = true;
        }

        if (changed)
        {
            var newLevel = GetLocalLevel();
            // oldLevel is the level active in this game, which in multiplayer may come from other
            // players rather than this save.
            StatisticCollector.Collect("adaptationLevelUp", new
            {
                dayIndex,
                oldLevel = CurrentLevel.ToString(),
                newLevel = newLevel.ToString(),
                day5Cleared = saveData.Day5Cleared,
                day10Cleared = saveData.Day10Cleared
            });
            // Saves only when a flag actually changed.
            GameSaveData.Save();
            Debug.Log($"[AdaptationManager] Progress updated - Day5: {saveData.Day5Cleared}, Day10: {saveData.Day10Cleared}");
        }
    }

    private static void ApplyTraitEffects()
    {
        if (!IsActive) return;

        foreach (var treatTrait in Database.GetAll<TreatTrait>())
        {
            // Level1 disables each treat's first listed trait and Level2 its second; entries with
            // no id are skipped.
            var traitId = CurrentLevel switch
            {
                AdaptationLevel.Level1 => treatTrait.FirstDeactiveTrait,
                AdaptationLevel.Level2 => treatTrait.SecondDeactiveTrait,
                _ => null
            };

            if (string.IsNullOrEmpty(traitId)) continue;
            if (!Database.TrySearch<Trait>(traitId, out var trait)) continue;

            if (!OriginalTraitEnabled.ContainsKey(traitId))
                OriginalTraitEnabled[traitId] = trait.IsEnabled;

            trait.IsEnabled = false;
        }
    }

    private static void RestoreTraitEffects()
    {
        foreach (var (resourceId, originalEnabled) in OriginalTraitEnabled)
        {
            if (Database.TrySearch<Trait>(resourceId, out var trait))
                trait.IsEnabled = originalEnabled;
        }

        // Clearing lets the next apply record fresh originals.
        OriginalTraitEnabled.Clear();
    }

    private static void ApplySpawnerEffects()
    {
        if (!IsActive) return;
        if (!BaseItemSpawner.IsExist) return;

        // Only Level1 disables the dark flower spawn; Level2 leaves it as it is.
        if (CurrentLevel == AdaptationLevel.Level1)
        {
            var data = BaseItemSpawner.Instance.GetSpawnData(DarkFlowerSpawnerId);
            data.IsEnabled = false;
        }
    }
}
