/*
 * Record folds each hit into a running window kept in a dictionary keyed by player, target and
 * damage type, all under one lock. A loop started at subsystem registration calls Flush every ten
 * unscaled seconds, and Flush also runs when the application quits. Flush takes the current
 * windows out under the lock, then reports each one to StatisticCollector after releasing it, so
 * recording and reporting only contend for the brief swap.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Streams individual damage occurrences into a short-lived in-memory aggregate,
/// then flushes one statistic entry per (player, target, damageType) per 10 seconds.
/// Lets us answer "where did this player's damage come from?" without logging
/// every single hit.
/// </summary>
public static class DamageAggregator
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
    private static readonly Dictionary<DamageKey, DamageWindow> Windows = new Dictionary<DamageKey, DamageWindow>();
    private static readonly object Lock = new object();
    private static bool _isInitialized;

    public static void Record(int playerId, string targetId, string damageType, float damage, bool isCritical)
    {
        var key = new DamageKey { PlayerId = playerId, TargetId = targetId, DamageType = damageType };
        lock (Lock)
        {
            if (!Windows.TryGetValue(key, out var window))
            {
                window = new DamageWindow();
                Windows[key] = window;
            }

            window.TotalDamage += damage;
            window.HitCount += 1;
            if (isCritical)
                window.CritCount += 1;
            // MinDamage starts at float.MaxValue and MaxDamage at float.MinValue, so the first hit
            // sets both: a first hit of 12 gives min 12 and max 12.
            if (damage < window.MinDamage)
                window.MinDamage = damage;
            if (damage > window.MaxDamage)
                window.MaxDamage = damage;
        }
    }

    private static async UniTaskVoid FlushLoop()
    {
        while (true)
        {
            // ignoreTimeScale makes the interval real time, so a paused or slowed time scale does
            // not hold back flushes.
            await UniTask.WaitForSeconds(FlushIntervalSeconds, ignoreTimeScale: true);
            Flush();
        }
    }

    private static void Flush()
    {
        Dictionary<DamageKey, DamageWindow> snapshot;
        lock (Lock)
        {
            // If nothing was recorded since the last flush, nothing is reported.
            if (Windows.Count == 0)
                return;
            // Copying then clearing hands the current windows to this flush; hits recorded after
            // the lock is released start new windows for the next one.
            snapshot = new Dictionary<DamageKey, DamageWindow>(Windows);
            Windows.Clear();
        }

        foreach (var (key, window) in snapshot)
        {
            StatisticCollector.Collect(
                "entityDamage",
                new
                {
                    key.PlayerId,
                    key.TargetId,
                    key.DamageType,
                    window.TotalDamage,
                    window.HitCount,
                    window.CritCount,
                    window.MinDamage,
                    window.MaxDamage
                });
        }
    }

    /// <summary>
    /// Two keys match when all three fields match, with the string fields compared by value;
    /// GetHashCode combines the same three fields, so dictionary lookups stay consistent with
    /// equality.
    /// </summary>
    private struct DamageKey : IEquatable<DamageKey>
    {
        public int PlayerId;
        public string TargetId;
        public string DamageType;

        public bool Equals(DamageKey other)
        {
            return PlayerId == other.PlayerId && TargetId == other.TargetId && DamageType == other.DamageType;
        }

        public override bool Equals(object obj)
        {
            return obj is DamageKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(PlayerId, TargetId, DamageType);
        }
    }

    private class DamageWindow
    {
        public float TotalDamage;
        public int HitCount;
        public int CritCount;
        public float MinDamage = float.MaxValue;
        public float MaxDamage = float.MinValue;
    }
}
