/*
 * Keeps one in-memory SaveData holding progress flags, a tutorial bitmask and three settings
 * dictionaries. It persists that data as a 4-byte version number followed by a MemoryPack payload.
 * Load uses Steam Cloud when the client is valid and cloud is enabled, and otherwise a Base64 copy
 * in PlayerPrefs. Cloud data is then merged with the local copy, and the loaded settings are
 * finally written back into their individual PlayerPrefs keys. Save always writes the local copy,
 * and also the cloud file when cloud is available. Version 1 payloads are migrated, and payloads
 * with a higher version are read as the current shape.
 */
using System;
using System.Collections.Generic;
using MemoryPack;
using Steamworks;
using UnityEngine;

[MemoryPackable]
public partial class SaveDataLegacyV1
{
    /// <summary>
    /// MemoryPack maps members by declaration order, so this field list must match what v1 saves
    /// wrote for MigrateV1ToV2 to read them.
    /// </summary>
    public bool Day5Cleared;
    public bool Day10Cleared;
    public Dictionary<string, float> FloatSettings = new Dictionary<string, float>();
    public Dictionary<string, int> IntSettings = new Dictionary<string, int>();
    public Dictionary<string, string> StringSettings = new Dictionary<string, string>();
}

[MemoryPackable]
public partial class SaveData
{
    public bool Day5Cleared;
    public bool Day10Cleared;
    /// <summary>
    /// Treated as bit flags: MergeWithLocal unions the local and cloud values bit by bit.
    /// </summary>
    public int CompletedTutorialActions;
    public Dictionary<string, float> FloatSettings = new Dictionary<string, float>();
    public Dictionary<string, int> IntSettings = new Dictionary<string, int>();
    public Dictionary<string, string> StringSettings = new Dictionary<string, string>();
}

public static class GameSaveData
{
    const string CloudFileName = "save_v2.bin";
    const string PlayerPrefsKey = "GameSaveData_Bin";

    /// <summary>
    /// Written as the header of every save. DeserializeWithMigration reads only 1 and 2 by explicit
    /// case, so raising this without adding a case makes freshly written saves load as null.
    /// </summary>
    const int CurrentVersion = 2;

    /// <summary>
    /// Replaced wholesale by each load path. Current hands out the live instance, so callers edit
    /// it in place and then call Save.
    /// </summary>
    static SaveData _current = new SaveData();

    public static SaveData Current => _current;

    /// <summary>
    /// Only the keys in these three lists are copied from PlayerPrefs into the save; a setting
    /// stored under any other key is not collected.
    /// </summary>
    static readonly string[] FloatSettingKeys =
    {
        "Settings_MainVolume",
        "Settings_MusicVolume",
        "Settings_AmbienceVolume",
        "Settings_Brightness",
        "Settings_VibrationIntensity",
    };

    static readonly string[] IntSettingKeys =
    {
        "Settings_ShowKey",
        "Settings_ScreenShake",
        "Settings_FullScreen",
        "Settings_Vsync",
        "Settings_FlashBrightness",
        "Settings_AutoAim",
        "Settings_HoldAttack",
        "Settings_Vibration",
    };

    static readonly string[] StringSettingKeys =
    {
        "Language",
        "Settings_ControlAttack_Keyboard",
        "Settings_ControlKick_Keyboard",
        "Settings_ControlReload_Keyboard",
        "Settings_ControlRoll_Keyboard",
        "Settings_ControlPick_Keyboard",
        "Settings_ControlDrop_Keyboard",
        "Settings_ControlThrowCharge_Keyboard",
        "Settings_ControlThrow_Keyboard",
        "Settings_ControlThrowCancel_Keyboard",
        "Settings_ControlEat_Keyboard",
        "Settings_ControlTeamInfo_Keyboard",
        "Settings_ControlMyInfo_Keyboard",
        "Settings_ControlPing_Keyboard",
        "Settings_ControlVote_Keyboard",
        "Settings_ControlDance1_Keyboard",
        "Settings_ControlDance2_Keyboard",
        "Settings_ControlDance3_Keyboard",
        "Settings_ControlAttack_Gamepad",
        "Settings_ControlKick_Gamepad",
        "Settings_ControlReload_Gamepad",
        "Settings_ControlRoll_Gamepad",
        "Settings_ControlPickAndDrop_Gamepad",
        "Settings_ControlEat_Gamepad",
        "Settings_ControlThrow_Gamepad",
    };

    public static void Load()
    {
        try
        {
            if (IsSteamCloudAvailable())
            {
                LoadFromCloud();
            }
            else
            {
                LoadFromLocal();
            }
        }
        catch (Exception e)
        {
            // Any failure leaves empty data, yet the settings step below still runs.
            Debug.LogError($"[GameSaveData] Load failed: {e.Message}");
            _current = new SaveData();
        }

        // Runs after every load path, pushing the saved settings back into their individual
        // PlayerPrefs keys.
        ApplySettingsToPlayerPrefs();
    }

    public static void Save()
    {
        try
        {
            byte[] bytes = Serialize(_current);

            // The local copy is written first and unconditionally, so it exists even when cloud is
            // off; it holds the same versioned bytes, Base64-encoded.
            PlayerPrefs.SetString(PlayerPrefsKey, Convert.ToBase64String(bytes));
            PlayerPrefs.Save();

            if (IsSteamCloudAvailable())
            {
                SteamRemoteStorage.FileWrite(CloudFileName, bytes);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[GameSaveData] Save failed: {e.Message}");
        }
    }

    public static void SaveSettings()
    {
        // Pulls current PlayerPrefs values into _current first, so the save includes settings
        // changed since the last load.
        CollectSettingsFromPlayerPrefs();
        Save();
    }

    static byte[] Serialize(SaveData data)
    {
        byte[] payload = MemoryPackSerializer.Serialize(data);
        // Example: a 20-byte payload gives a 24-byte array whose first 4 bytes hold 2 in the
        // machine's byte order, followed by the 20 payload bytes.
        var bytes = new byte[sizeof(int) + payload.Length];
        BitConverter.TryWriteBytes(bytes.AsSpan(0, sizeof(int)), CurrentVersion);
        Buffer.BlockCopy(payload, 0, bytes, sizeof(int), payload.Length);
        return bytes;
    }

    static SaveData DeserializeWithMigration(byte[] bytes)
    {
        // Null means unreadable. The load paths substitute empty data for null, and MergeWithLocal
        // skips the merge.
        if (bytes == null || bytes.Length < sizeof(int))
            return null;

        int version = BitConverter.ToInt32(bytes, 0);
        var payload = new byte[bytes.Length - sizeof(int)];
        Buffer.BlockCopy(bytes, sizeof(int), payload, 0, payload.Length);

        switch (version)
        {
            case 1:
                return MigrateV1ToV2(SafeDeserialize<SaveDataLegacyV1>(payload));
            case 2:
                return SafeDeserialize<SaveData>(payload);
            default:
                // Versions 0 or below yield null. A version above CurrentVersion, such as 3, is
                // read with the current SaveData layout.
                return version > CurrentVersion ? TryDeserializeNewerVersion(payload, version) : null;
        }
    }

    static T SafeDeserialize<T>(byte[] payload) where T : class
    {
        try
        {
            return MemoryPackSerializer.Deserialize<T>(payload);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[GameSaveData] Deserialize failed: {e.Message}");
            // default is null here because T is a class, and DeserializeWithMigration passes that
            // null on as unreadable.
            return default;
        }
    }

    static SaveData MigrateV1ToV2(SaveDataLegacyV1 legacy)
    {
        // A v1 header with an undecodable payload therefore yields empty data rather than null.
        if (legacy == null)
            return new SaveData();

        // v1 had no tutorial field, so it starts at 0. Null dictionaries are replaced so that
        // later loops and Count checks never meet null.
        return new SaveData
        {
            Day5Cleared = legacy.Day5Cleared,
            Day10Cleared = legacy.Day10Cleared,
            CompletedTutorialActions = 0,
            FloatSettings = legacy.FloatSettings ?? new Dictionary<string, float>(),
            IntSettings = legacy.IntSettings ?? new Dictionary<string, int>(),
            StringSettings = legacy.StringSettings ?? new Dictionary<string, string>(),
        };
    }

    static SaveData TryDeserializeNewerVersion(byte[] payload, int version)
    {
        Debug.LogWarning($"[GameSaveData] Save data is v{version}, current is v{CurrentVersion}. Attempting compatible read.");
        return SafeDeserialize<SaveData>(payload);
    }

    static void LoadFromCloud()
    {
        // With no cloud file, local data is loaded and, if it holds anything, saved once so that
        // it is uploaded to the cloud.
        if (!SteamRemoteStorage.FileExists(CloudFileName))
        {
            LoadFromLocal();
            if (HasAnyData())
            {
                Save();
                Debug.Log("[GameSaveData] Migrated local data to Steam Cloud");
            }
            return;
        }

        byte[] bytes = SteamRemoteStorage.FileRead(CloudFileName);
        // An empty cloud read falls back to local data without writing anything to the cloud.
        if (bytes == null || bytes.Length == 0)
        {
            LoadFromLocal();
            return;
        }

        _current = DeserializeWithMigration(bytes) ?? new SaveData();
        // Only this path, which decoded a cloud file, merges; the fallbacks above already use
        // local data alone.
        MergeWithLocal();
    }

    static void LoadFromLocal()
    {
        string local = PlayerPrefs.GetString(PlayerPrefsKey, string.Empty);
        if (!string.IsNullOrEmpty(local))
        {
            try
            {
                // A malformed Base64 string throws here and drops to the key-by-key fallback. A
                // decodable blob that deserializes to null instead gives empty data and returns.
                _current = DeserializeWithMigration(Convert.FromBase64String(local)) ?? new SaveData();
                return;
            }
            catch {}
        }

        // Fallback when no blob is stored: progress comes from the two Adaptation_ int keys, where
        // only 1 counts as cleared, plus whichever listed settings are present.
        _current = new SaveData
        {
            Day5Cleared = PlayerPrefs.GetInt("Adaptation_Day5Cleared", 0) == 1,
            Day10Cleared = PlayerPrefs.GetInt("Adaptation_Day10Cleared", 0) == 1,
        };
        CollectSettingsFromPlayerPrefs();
    }

    static void MergeWithLocal()
    {
        string local = PlayerPrefs.GetString(PlayerPrefsKey, string.Empty);

        if (string.IsNullOrEmpty(local))
            return;

        SaveData localData;
        try
        {
            localData = DeserializeWithMigration(Convert.FromBase64String(local));
        }
        catch
        {
            return;
        }

        if (localData == null)
            return;

        bool merged = false;

        if (localData.Day5Cleared && !_current.Day5Cleared)
        {
            _current.Day5Cleared = true;
            merged = true;
        }

        if (localData.Day10Cleared && !_current.Day10Cleared)
        {
            _current.Day10Cleared = true;
            merged = true;
        }

        // Example: cloud 0b0101 and local 0b0011 give local & ~cloud = 0b0010, so the missing bit
        // is added and the result is 0b0111.
        if ((localData.CompletedTutorialActions & ~_current.CompletedTutorialActions) != 0)
        {
            _current.CompletedTutorialActions |= localData.CompletedTutorialActions;
            merged = true;
        }

        // Local settings overwrite cloud values key by key. Whenever any local setting exists the
        // data is marked merged, so such a load also triggers a Save.
        if (localData.FloatSettings.Count > 0 || localData.IntSettings.Count > 0 || localData.StringSettings.Count > 0)
        {
            foreach (var kv in localData.FloatSettings)
                _current.FloatSettings[kv.Key] = kv.Value;
            foreach (var kv in localData.IntSettings)
                _current.IntSettings[kv.Key] = kv.Value;
            foreach (var kv in localData.StringSettings)
                _current.StringSettings[kv.Key] = kv.Value;
            merged = true;
        }

        if (merged)
        {
            // Save rewrites both the cloud file and the local copy, so both hold the merged
            // result.
            Save();
            Debug.Log("[GameSaveData] Merged local data into cloud save");
        }
    }

    static void CollectSettingsFromPlayerPrefs()
    {
        // Keys absent from PlayerPrefs are skipped. Existing dictionary entries are never removed,
        // only added or overwritten.
        foreach (string key in FloatSettingKeys)
        {
            if (PlayerPrefs.HasKey(key))
                _current.FloatSettings[key] = PlayerPrefs.GetFloat(key);
        }
        foreach (string key in IntSettingKeys)
        {
            if (PlayerPrefs.HasKey(key))
                _current.IntSettings[key] = PlayerPrefs.GetInt(key);
        }
        foreach (string key in StringSettingKeys)
        {
            if (PlayerPrefs.HasKey(key))
                _current.StringSettings[key] = PlayerPrefs.GetString(key);
        }
    }

    static void ApplySettingsToPlayerPrefs()
    {
        // Writes every stored entry, including keys outside the three key lists.
        foreach (var kv in _current.FloatSettings)
            PlayerPrefs.SetFloat(kv.Key, kv.Value);
        foreach (var kv in _current.IntSettings)
            PlayerPrefs.SetInt(kv.Key, kv.Value);
        foreach (var kv in _current.StringSettings)
            PlayerPrefs.SetString(kv.Key, kv.Value);
        // PlayerPrefs is flushed only when at least one entry was written.
        if (_current.FloatSettings.Count > 0 || _current.IntSettings.Count > 0 || _current.StringSettings.Count > 0)
            PlayerPrefs.Save();
    }

    static bool HasAnyData()
    {
        // True when any field differs from the defaults of a new SaveData.
        return _current.Day5Cleared
            || _current.Day10Cleared
            || _current.CompletedTutorialActions != 0
            || _current.FloatSettings.Count > 0
            || _current.IntSettings.Count > 0
            || _current.StringSettings.Count > 0;
    }

    static bool IsSteamCloudAvailable()
    {
        try
        {
            // Any exception from these Steam calls counts as cloud being unavailable.
            return SteamClient.IsValid && SteamRemoteStorage.IsCloudEnabled;
        }
        catch
        {
            return false;
        }
    }
}
