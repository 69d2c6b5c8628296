/*
 * Feeds context to Unity's crash reporting. At load it registers a sceneLoaded handler that stores
 * the scene name as crash metadata, keeps the last 50 log entries, and starts Unity Services.
 * UpdateContext copies the cached last-known game values into crash metadata under matching keys.
 * The values are kept as strings so they can be passed on as they are.
 */
using MemoryPack;
using R3;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.CrashReportHandler;
using Unity.Services.Core;

public static class TrackingHelper
{
    [RuntimeInitializeOnLoadMethod]
    private static async   void Init()
    {
        // 씬 로드 이벤트 핸들러 등록 및 로그 보관 길이 설정
        SceneManager.sceneLoaded += OnSceneLoaded;
        CrashReportHandler.logBufferSize = 50;

        await  UnityServices.InitializeAsync();
    }
    
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // The "scene" key is overwritten on each load, so a report shows the most recently loaded
        // scene.
        CrashReportHandler.SetUserMetadata("scene", scene.name);
    }


    /// <summary>
    /// Every field starts as an empty string, so UpdateContext sends a string for each key even
    /// before any value is recorded.
    /// </summary>
    private static string _lastTraits = "";
    private static string _lastLevel = "";
    private static string _lastExp = "";
    private static string _lastStats = "";
    private static string _lastHealth = "";
    private static string _lastIsDead = "";
    private static string _lastUpgrades = "";
    private static string _lastDayCount = "";
    private static string _lastDayState = "";
    private static string _lastPlayerCount = "";
    private static string _lastPlayerNumber = "";


    /// <summary>
    /// Sends only the stored strings. It does not read game state itself, so the values are only as
    /// recent as the last time the fields were set.
    /// </summary>
    public static void UpdateContext()
    {
        CrashReportHandler.SetUserMetadata("lastTraits", _lastTraits);
        CrashReportHandler.SetUserMetadata("lastLevel", _lastLevel);
        CrashReportHandler.SetUserMetadata("lastExp", _lastExp);
        CrashReportHandler.SetUserMetadata("lastStats", _lastStats);
        CrashReportHandler.SetUserMetadata("lastHealth", _lastHealth);
        CrashReportHandler.SetUserMetadata("lastIsDead", _lastIsDead);
        CrashReportHandler.SetUserMetadata("lastUpgrades", _lastUpgrades);
        CrashReportHandler.SetUserMetadata("lastDayCount", _lastDayCount);
        CrashReportHandler.SetUserMetadata("lastPlayerCount", _lastPlayerCount);
        CrashReportHandler.SetUserMetadata("lastPlayerNumber", _lastPlayerNumber);
    }
}
