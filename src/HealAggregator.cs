/*
 * Record folds each heal into a running window keyed by player and heal type, under a single lock.
 * A loop started at subsystem registration flushes every ten unscaled seconds, and quitting the
 * application flushes once more. Flush swaps the windows out under the lock and reports each one
 * as a playerHeal entry to StatisticCollector after releasing it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Streams individual heal occurrences (receiving-side HP restoration) into a
/// short-lived in-memory aggregate, then flushes one statistic entry per
/// (player, healType) per 10 seconds. Heal counterpart of DamageAggregator.
/// </summary>
public static class HealAggregator
{
    /// <summary>
    /// The _isInitialized guard keeps a repeated call from adding a second quitting handler and
    /// starting a second flush loop.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Initialize()
    {
        if (_isInitialized)
            return;
        _isInitialized = true;
        Application.quitting += Flush;
        FlushLoop().Forget();
    }

    private const float FlushIntervalSeconds = 10f;

    /// <summary>
    /// Shared by Record and Flush; both touch it only inside lock (Lock).
    /// </summary>
    private static readonly Dictionary<HealKey, HealWindow> Windows = new Dictionary<HealKey, HealWindow>();
    private static readonly object Lock = new object();
    private static bool _isInitialized;

    public static void Record(int playerId, string healType, float healAmount)
    {
        var key = new HealKey { PlayerId = playerId, HealType = healType };
        lock (Lock)
        {
            if (!Windows.TryGetValue(key, out var window))
            {
                window = new HealWindow();
                Windows[key] = window;
            }

            window.TotalHeal += healAmount;
            window.HealCount += 1;
            // MinHeal and MaxHeal start at the float extremes, so the first heal sets both: heals
            // of 8 then 20 leave min 8, max 20, total 28 and count 2.
            if (healAmount < window.MinHeal)
                window.MinHeal = healAmount;
            if (healAmount > window.MaxHeal)
                window.MaxHeal = healAmount;
        }
    }

    private static async UniTaskVoid FlushLoop()
    {
        while (true)
        {
            // The interval runs in real time, unaffected by time scale.
            await UniTask.WaitForSeconds(FlushIntervalSeconds, ignoreTimeScale: true);
            Flush();
        }
    }

    private static void Flush()
    {
        Dictionary<HealKey, HealWindow> snapshot;
        lock (Lock)
        {
            if (Windows.Count == 0)
                return;
            // Copying then clearing hands the current windows to this flush; heals recorded after
            // the lock is released start new windows.
            snapshot = new Dictionary<HealKey, HealWindow>(Windows);
            Windows.Clear();
        }

        foreach (var (key, window) in snapshot)
        {
            StatisticCollector.Collect(
                "playerHeal",
                new
                {
                    key.PlayerId,
                    key.HealType,
                    window.TotalHeal,
                    window.HealCount,
                    window.MinHeal,
                    window.MaxHeal
                });
        }
    }

    /// <summary>
    /// Keys match when both fields match, with HealType compared by value; the hash combines the
    /// same fields.
    /// </summary>
    private struct HealKey : IEquatable<HealKey>
    {
        public int PlayerId;
        public string HealType;

        public bool Equals(HealKey other)
        {
            return PlayerId == other.PlayerId && HealType == other.HealType;
        }

        public override bool Equals(object obj)
        {
            return obj is HealKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PlayerId, HealType);
        }
    }

    private class HealWindow
    {
        public float TotalHeal;
        public int HealCount;
        public float MinHeal = float.MaxValue;
        public float MaxHeal = float.MinValue;
    }
}
