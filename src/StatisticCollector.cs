using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// Where the match stands, recorded with every collected statistic (kept by the server's day cycle).
/// </summary>
public static class MatchContext
{
    public static int DayCount;
    public static string CycleType;
}

/// <summary>
/// Play analytics: each Collect records a named event with its data, time and MatchContext; the records are
/// appended as JSON lines to statistics.jsonl in the persistent data folder when flushed (on quit,
/// or before leaving a scene that would lose them).
/// </summary>
public static class StatisticCollector
{
    private static readonly List<string> Pending = new();

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void Initialize() => Application.quitting += FlushOnQuit;

    public static void Collect(string eventName, object data) =>
        Pending.Add(JsonConvert.SerializeObject(new
        {
            eventName, time = DateTime.UtcNow, dayCount = MatchContext.DayCount, cycleType = MatchContext.CycleType, data,
        }));

    public static void FlushOnQuit()
    {
        if (Pending.Count == 0) return;
        File.AppendAllLines(Path.Combine(Application.persistentDataPath, "statistics.jsonl"), Pending);
        Pending.Clear();
    }
}
