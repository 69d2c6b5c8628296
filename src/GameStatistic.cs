using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

// Game statistics logger. Logs and keeps track of various game statistics
public static class GameStatistic
{
    // Statistics dictionary. Uses the StatisticType as the Key. The value is a GameObject ID (an unique ID for players, enemies, objects like barrels) and its associated statistics value
    public static Dictionary<StatisticType, Dictionary<int, float>> Statistics { get; } = new Dictionary<StatisticType, Dictionary<int, float>>();
    /// <summary>
    /// Keyed by connection id; only ids 0 to 4 are sent when a client becomes ready.
    /// </summary>
    public static readonly Dictionary<int, string> PlayerNames = new Dictionary<int, string>();
    public static event Action OnUpdated;

    // Wave-start baselines, so per-wave numbers can be shown
    // by subtracting the snapshot from the running totals in Statistics.
    private static readonly Dictionary<StatisticType, Dictionary<int, float>> WaveSnapshot = new Dictionary<StatisticType, Dictionary<int, float>>();

    // Init the statistics
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    public static void Init()
    {
        // Clear statistics just in case it still has cached contents
        Statistics.Clear();

        // Creating (enemy or player object) statistics dictionaries
        foreach (StatisticType type in Enum.GetValues(typeof(StatisticType)).Cast<StatisticType>())
        {
            // One inner dictionary per enum value, so Statistics[type] does not throw for any
            // defined type.
            Statistics.Add(type, new Dictionary<int, float>());
        }

        CustomNetworkManager.OnClientStartEvent += OnClientStartEvent;
        CustomNetworkManager.OnServerClientReadyEvent += OnClientReadyEvent;
        PlayerManager.OnPlayerAdded += OnPlayerAdded;
    }

    /// <summary>
    /// Sends the current totals to a newly ready client for every named player id from 0 to 4; ids
    /// outside that range are not synced here.
    /// </summary>
    private static void OnClientReadyEvent(NetworkConnectionToClient connection)
    {
        // Sync player statistics
        for (int i = 0; i < 5; i++)
        {
            if (!PlayerNames.ContainsKey(i))
                continue;
            // Server to client
            foreach (StatisticType type in Enum.GetValues(typeof(StatisticType)).Cast<StatisticType>())
            {
                if (!Statistics[type].ContainsKey(i))
                    continue;
                connection.Send(new SyncStatisticMessage(type, i, Statistics[type][i]));
            }
        }
    }

    /// <summary>
    /// Adds zero entries for every type so that a new player shows up with 0 before scoring.
    /// </summary>
    private static void OnPlayerAdded(PlayerObjectController player)
    {
        foreach (StatisticType type in Enum.GetValues(typeof(StatisticType)).Cast<StatisticType>())
        {
            if (!Statistics[type].ContainsKey(player.PlayerId))
            {
                Statistics[type].Add(player.PlayerId, 0);
            }
        }
    }

    private static void OnClientStartEvent()
    {
        // ReplaceHandler rather than RegisterHandler, so starting the client again does not cause
        // a duplicate registration.
        NetworkClient.ReplaceHandler<SyncStatisticMessage>(OnSyncStatisticMessage);
    }

    // Syncs statistics data from the server to the clients
    private static void OnSyncStatisticMessage(SyncStatisticMessage message)
    {
        // Key detection
        if (!Statistics.ContainsKey(message.Type))
        {
            // Guards against a type the client does not know yet, even though Init creates every
            // enum value.
            Statistics.Add(message.Type, new Dictionary<int, float>());
        }
        if (!Statistics[message.Type].ContainsKey(message.Id))
        {
            Statistics[message.Type].Add(message.Id, 0);
        }

        // Score handling
        Statistics[message.Type][message.Id] = message.Score;

        // Raised only on clients after a sync; score changes on the server do not raise it.
        OnUpdated?.Invoke();
    }

    // Clear all the statistics. Should be called when starting a game a new session
    public static void Clear()
    {
        // Clears the inner dictionaries but keeps the per-type entries, so indexing by type still
        // works afterwards.
        foreach (StatisticType type in Enum.GetValues(typeof(StatisticType)).Cast<StatisticType>())
        {
            Statistics[type].Clear();
        }

        PlayerNames.Clear();
    }

    // Record a statistics entry. Repeated Calls to this method with the same "type" and "playerName" assigns score properly
    public static void AddScore(Player player, StatisticType type, float score = 1)
    {
        if (!NetworkServer.active)
        {
            return;
        }
        // The check uses Unity object truthiness, so a destroyed player counts as absent.
        if (!player)
        {
            return;
        }
        // Key detection
        if (!Statistics.ContainsKey(type))
        {
            Statistics.Add(type, new Dictionary<int, float>());
        }
        if (!Statistics[type].ContainsKey(player.Id))
        {
            Statistics[type].Add(player.Id, 0);
        }

        // Score handling
        Statistics[type][player.Id] += score;
    }

    public static void AddPlayerName(int connectionID, string username)
    {
        if (!PlayerNames.ContainsKey(connectionID))
        {
            PlayerNames.Add(connectionID, string.Empty);
        }

        PlayerNames[connectionID] = username;
    }

    // Take a snapshot of the current Statistics dictionary so later queries can
    // compute per-wave deltas (e.g. damage dealt this wave).
    public static void TakeWaveSnapshot()
    {
        // Deep copy: inner dictionaries are cloned so later AddScore calls do not change the
        // baseline.
        WaveSnapshot.Clear();
        foreach (var kv in Statistics)
        {
            var inner = new Dictionary<int, float>();
            foreach (var playerKv in kv.Value)
            {
                inner[playerKv.Key] = playerKv.Value;
            }

            WaveSnapshot[kv.Key] = inner;
        }
    }

    // Returns (current - wave-start snapshot) for the given type/player.
    // Falls back to the raw current value if no snapshot has been taken.
    public static float GetWaveDelta(StatisticType type, int playerId)
    {
        // A missing entry counts as 0 on either side, so with no snapshot the result equals the
        // current total.
        float current = Statistics.TryGetValue(type, out var inner) && inner.TryGetValue(playerId, out var v) ? v : 0f;
        float baseline = WaveSnapshot.TryGetValue(type, out var bInner) && bInner.TryGetValue(playerId, out var bv) ? bv : 0f;
        return current - baseline;
    }
}
