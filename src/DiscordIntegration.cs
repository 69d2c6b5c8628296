/*
 * Keeps a Discord rich presence for the game through a static client created at load. Callers set
 * a status string with UpdateRichPresenceState. UpdateRichPresence then rebuilds the whole
 * activity from that stored string, plus the connection count when the GameMergeSceneManager
 * singleton exists, and sends it. SDK log and status callbacks are forwarded to the Unity console.
 */
using System;
using Discord;
using UnityEngine;

public static class DiscordIntegration
{
    private const ulong ClientApplicationId = 0UL;
    private const ulong ActivityApplicationId = 0UL;

    private static Discord.Sdk.Client _client;
    private static Discord.Sdk.Activity _lastActivity;
    /// <summary>
    /// The status text reused by every rebuild, so calling UpdateRichPresence alone refreshes the
    /// connection count and keeps the last state.
    /// </summary>
    private static string _lastActivityState;

    /// <summary>
    /// Runs once at load; the first presence it sends shows "Loading...".
    /// </summary>
    [RuntimeInitializeOnLoadMethod()]
    private static void Initialize()
    {
        _client = new Discord.Sdk.Client();
        _client.AddLogCallback(OnLog, Discord.Sdk.LoggingSeverity.Error);
        _client.SetStatusChangedCallback(OnStatusChanged);
        _client.SetApplicationId(ClientApplicationId);

        UpdateRichPresenceState("Loading...");
    }

    public static void UpdateRichPresenceState(string state)
    {
        _lastActivityState = state;
        UpdateRichPresence();
    }

    public static void UpdateRichPresence()
    {
        var assets = new Discord.Sdk.ActivityAssets();
        assets.SetLargeImage("discordimage");
        assets.SetLargeText("Pebble Knights");

        var button = new Discord.Sdk.ActivityButton();
        button.SetLabel("Steam");
        button.SetUrl("https://store.steampowered.com/app/YOUR_STEAM_APP_ID/Pebble_Knights/");

        _lastActivity = new Discord.Sdk.Activity();
        _lastActivity.SetApplicationId(ActivityApplicationId);
        _lastActivity.SetName("Pebble Knights");
        _lastActivity.SetAssets(assets);
        _lastActivity.SetType(Discord.Sdk.ActivityTypes.Playing);
        // With the manager present and three connections, the details read "Loading... (3 of 5)";
        // without the manager, only the state string is shown.
        _lastActivity.SetDetails(NetworkSingleton<GameMergeSceneManager>.IsExist ? $"{_lastActivityState} ({NetworkSingleton<GameMergeSceneManager>.Instance.connectionCount} of 5)" : _lastActivityState);
        _lastActivity.SetState("Now available on Steam. Play it Now!");
        _lastActivity.AddButton(button);

        _client.UpdateRichPresence(_lastActivity, (Discord.Sdk.ClientResult result) =>
            {
                // Failures are only logged; nothing retries the update.
                if (!result.Successful())
                {
                    Debug.LogWarning($"[DiscordIntegration] Failed to update rich presence: {result.Error()}");
                    return;
                }
            }
        );
    }

    private static void OnLog(string message, Discord.Sdk.LoggingSeverity severity)
    {
        switch (severity)
        {
            case Discord.Sdk.LoggingSeverity.Info:
                Debug.Log($"[DiscordIntegration] {message}");
                break;
            case Discord.Sdk.LoggingSeverity.Warning:
                Debug.LogWarning($"[DiscordIntegration] {message}");
                break;
            case Discord.Sdk.LoggingSeverity.Verbose:
            case Discord.Sdk.LoggingSeverity.Error:
                Debug.LogError($"[DiscordIntegration] {message}");
                break;
            case Discord.Sdk.LoggingSeverity.None:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(severity), severity, null);
        }
    }

    private static void OnStatusChanged(Discord.Sdk.Client.Status status, Discord.Sdk.Client.Error error, int errorCode)
    {
        Debug.Log($"[DiscordIntegration] Status changed: {status}");

        // The status line is always logged; an error line is added only when the SDK reports one.
        if (error != Discord.Sdk.Client.Error.None)
            Debug.LogError($"[DiscordIntegration] Error: {error} ({errorCode})");
    }
}
