/*
 * Keeps a registry of warning indicators taken from a pool, and keeps the server's and clients'
 * copies matched by a shared uuid. On the server, GetWarningRange fills in the warning's data,
 * gives it a new uuid and adds it to three collections. SpawnWarningRange then starts it and sends
 * its data and uuid to the clients. Each pure client builds its own pooled copy under that uuid,
 * so RpcRemoveWarningByUuid can later find and end it. The parented overload never spawns, so the
 * caller must call SpawnWarningRange afterwards.
 */
using System.Collections.Generic;
using Mirror;
using R3;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class WarningRangeManager : NetworkSingleton<WarningRangeManager>
{
    /// <summary>
    /// The list keeps insertion order for ActiveWarningRanges, the hash set gives cheap membership
    /// tests for RemoveWarningRange, and the dictionary resolves uuids sent by RPCs; every add and
    /// remove updates all three together.
    /// </summary>
    private readonly List<WarningRange> _activeWarningRanges = new();
    private readonly Dictionary<NetworkUuid, WarningRange> _warningRangeByUuid = new();
    private readonly HashSet<WarningRange> _activeWarningRangeHashSet = new();

    public IReadOnlyList<WarningRange> ActiveWarningRanges => _activeWarningRanges;
    
    /// <summary>
    /// Returns null when not running as server. The prefab is chosen by warningType and placed at
    /// the raised endPos. With spawn left false, the warning is registered but not started or sent
    /// to clients.
    /// </summary>
    public WarningRange GetWarningRange(WarningType warningType, Vector2 startPos, Vector2 endPos, float duration, float range, bool spawn = false, float yRatio = 0.5f, bool isFlip = false, float alphaRatio = 0f, LivingEntity owner = null, bool show_border = false, float posY_Offset = 0f)
    {
        if(!isServer) return null;
        // posY_Offset lifts the whole warning, e.g. 0.5 draws it half a unit above the given points.
        startPos.y += posY_Offset;
        endPos.y += posY_Offset;
        
        WarningRange warningRange = PoolManager.Get<WarningRange>(WarningUtility.GetWarningRange(warningType), endPos);
        warningRange.WarningRangeData.StartPosition = startPos;
        warningRange.WarningRangeData.EndPosition = endPos;
        warningRange.WarningRangeData.Duration = duration;
        warningRange.WarningRangeData.Range = range;
        warningRange.WarningRangeData.WarningType = warningType;
        warningRange.WarningRangeData.YRatio = yRatio;
        warningRange.WarningRangeData.IsFlip = isFlip;
        warningRange.WarningRangeData.AlphaRatio = alphaRatio;
        warningRange.WarningRangeData.ShowBorder = show_border;
        // Pooled objects can come back while still registered; dropping the old entries keeps the
        // three collections in step.
        RemoveWarningRange(warningRange);
        // The uuid must be replaced only after RemoveWarningRange, because that removal looks up
        // the dictionary by the old Uuid; swapped, the old key would be left behind.
        warningRange.Uuid = NetworkUuid.Generate();
        if (owner != null)
        {
            warningRange.InitOwner(owner);
        }

        _activeWarningRanges.Add(warningRange);
        _activeWarningRangeHashSet.Add(warningRange);
        // The indexer overwrites instead of throwing if the uuid key already exists.
        _warningRangeByUuid[warningRange.Uuid] = warningRange;

        if (spawn)
        {
            SpawnWarningRange(warningRange);
        }

        return warningRange;
    }

    /// <summary>
    /// Unlike the other overload, this one applies no Y offset and sets no owner, ShowBorder or
    /// spawn. The instance is pooled under parentTransform.
    /// </summary>
    public WarningRange GetWarningRange(WarningType warningType, Vector2 startPos, Vector2 endPos, float duration, Transform parentTransform, 
        float range, float yRatio = 0.5f, bool isFlip = false, float alphaRatio = 0f)
    {
        if(!isServer) return null;
        
        // parentTransform.transform is the same Transform as parentTransform.
        WarningRange warningRange = PoolManager.Get<WarningRange>(WarningUtility.GetWarningRange(warningType), endPos, Quaternion.identity, parentTransform.transform);
        warningRange.WarningRangeData.StartPosition = startPos;
        warningRange.WarningRangeData.EndPosition = endPos;
        warningRange.WarningRangeData.Duration = duration;
        warningRange.WarningRangeData.Range = range;
        warningRange.WarningRangeData.WarningType = warningType;
        warningRange.WarningRangeData.YRatio = yRatio;
        warningRange.WarningRangeData.IsFlip = isFlip;
        warningRange.WarningRangeData.AlphaRatio = alphaRatio;
        RemoveWarningRange(warningRange);
        warningRange.Uuid = NetworkUuid.Generate();
        
        _activeWarningRanges.Add(warningRange);
        _activeWarningRangeHashSet.Add(warningRange);
        _warningRangeByUuid[warningRange.Uuid] = warningRange;

        return warningRange;
    }

    /// <summary>
    /// Server only. The warning is started locally before its data is broadcast, so the server copy
    /// runs even if no client is connected.
    /// </summary>
    public void SpawnWarningRange(WarningRange warningRange)
    {
        if(!isServer) return;
        
        warningRange.StartWarning();

        RpcSpawnWarningRange(warningRange.WarningRangeData, warningRange.Uuid);
    }

    [ClientRpc]
    private void RpcSpawnWarningRange(WarningRangeData warningRangeData, NetworkUuid uuid)
    {
        // A host is both server and client and already holds the started instance, so only pure
        // clients build a copy here.
        if(isServer) return;
        
        WarningRange warningRange = PoolManager.Get<WarningRange>(WarningUtility.GetWarningRange(warningRangeData.WarningType), warningRangeData.EndPosition);
        warningRange.WarningRangeData = warningRangeData;
        // Same order as on the server: unregister under the old uuid before adopting the server's
        // uuid.
        RemoveWarningRange(warningRange);
        warningRange.Uuid = uuid;
        
        _activeWarningRanges.Add(warningRange);
        _activeWarningRangeHashSet.Add(warningRange);
        _warningRangeByUuid[uuid] = warningRange;

        warningRange.StartWarning();
    }

    /// <summary>
    /// Runs on every client, including a host. An unknown uuid is silently ignored. This method
    /// ends the warning but does not unregister it itself.
    /// </summary>
    [ClientRpc]
    public void RpcRemoveWarningByUuid(NetworkUuid uuid)
    {
        WarningRange warningRange = GetWarningRangeByUuid(uuid);
        if (warningRange != null)
        {
            warningRange.EndWarning();
        }
    }

    private WarningRange GetWarningRangeByUuid(NetworkUuid uuid)
    {
        // Returns null when the uuid is not registered.
        return _warningRangeByUuid.GetValueOrDefault(uuid);
    }
    
    public void RemoveWarningRange(WarningRange warningRange)
    {
        // Makes removal a no-op for warnings that were never registered, such as a fresh pool
        // object.
        if(!_activeWarningRangeHashSet.Contains(warningRange)) return;
        
        _activeWarningRanges.Remove(warningRange);
        _activeWarningRangeHashSet.Remove(warningRange);
        _warningRangeByUuid.Remove(warningRange.Uuid);
    }
}
