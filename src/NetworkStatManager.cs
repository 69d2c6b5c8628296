/*
 * Carries stat values from the server to clients in per-frame batches. Stats register under an id
 * built from their network object's netId and a string. On the server, each registration
 * subscribes to the stat's change event and queues its new value. LateUpdate sends that queue to
 * every client through an RPC, and also sends this client's queued value requests as one command.
 * The server handler for that command answers only the connection that asked. Clients raise
 * OnStatValueChangedEvent for each received id they have registered.
 */
using System;
using System.Collections.Generic;
using cfEngine.Logging;
using cfEngine.SceneManagement;
using Cysharp.Threading.Tasks;
using DefaultNamespace;
using Mirror;
using StatSystem;
using UnityEngine;

[SingletonLifeTime(LifeTime.Scene)]
public class NetworkStatManager : NetworkSingleton<NetworkStatManager> {
    
    public event Action<StatId, float> OnStatValueChangedEvent;
    
    private readonly Dictionary<StatId, NetworkUpgradableStat> _stats = new();
    
    private readonly List<StatSyncData> _batchedStats = new();

    public void RegisterStat(NetworkIdentity networkIdentity, string id, NetworkUpgradableStat stat) {
        // netId stays zero until the object is spawned, so registering earlier would produce an id
        // that matches no other machine.
        if (networkIdentity.netId == 0) {
            throw new ArgumentException("NetworkBehaviour must have a valid netId", nameof(networkIdentity));
        }

        StatId statId = StatId.Create(networkIdentity.netId, id);
        // Dictionary.Add throws if the same netId and string pair is registered twice.
        _stats.Add(statId, stat);

        // Only the server queues changes. A stat that changes several times in one frame queues
        // several entries, and they are sent in order.
        if (NetworkServer.active) {
            stat.OnValueChanged += () => {
                _batchedStats.Add(new StatSyncData(statId, stat.Value));
            };
        }
    }

    private void LateUpdate() {
        // Runs once per frame after Update, so every change made during the frame goes out in a
        // single message.
        if (_batchedStats.Count > 0) {
            OnStatValueChanged(_batchedStats);
            // Cleared after sending so the next frame starts with an empty batch.
            _batchedStats.Clear();
        }
        if (_batchedStatIds.Count > 0) {
            CmdRequestStatValue(_batchedStatIds);
            _batchedStatIds.Clear();
        }
    }

    [Server]
    private void OnStatValueChanged(List<StatSyncData> data) {
        if (!NetworkServer.active)
            return;

        // just in case the scene is changed and the stat manager is no longer valid
        if (!this)
            return;

        RpcOnStatValueChanged(data);
    }

    [ClientRpc]
    private void RpcOnStatValueChanged(List<StatSyncData> dataList) {
        // A host runs both server and client, and its server side already produced these values,
        // so it skips them here.
        if (NetworkServer.active)
            return;

        foreach (StatSyncData data in dataList) {
            StatId statId = data.statId;
            float value = data.value;
            // Entries for stats not registered on this client are dropped without raising the
            // event.
            if (_stats.ContainsKey(statId)) {
                OnStatValueChangedEvent?.Invoke(statId, value);
            }
        }
    }

    [TargetRpc]
    private void TargetOnStatValueChanged(NetworkConnection target, List<StatSyncData> dataList) {
        if (NetworkServer.active)
            return;

        foreach (var data in dataList) {
            StatId statId = data.statId;
            float value = data.value;
            if (_stats.ContainsKey(statId)) {
                OnStatValueChangedEvent?.Invoke(statId, value);
            }
        }
    }
    
    
    /// <summary>
    /// Lazy load method to request a stat value.
    /// Data will be sent to client in this frame.
    /// </summary>
    /// <param name="statId"></param>
    [Client]
    public void RequestStatValue(StatId statId) {
        if (NetworkServer.active) {
            return;
        }

        // just in case the scene is changed and the stat manager is no longer valid
        if (!this)
            return;

        // Queued here and sent by LateUpdate together with any other requests made this frame.
        _batchedStatIds.Add(statId);
    }

    private readonly List<StatId> _batchedStatIds = new();

    [Command(requiresAuthority = false)]
    private void CmdRequestStatValue(List<StatId> dataList, NetworkConnectionToClient sender = null) {
        List<StatSyncData> dataToSend = new List<StatSyncData>();
        foreach (var statId in dataList) {
            // Unknown ids are skipped, so the reply may hold fewer entries than the request.
            if (_stats.TryGetValue(statId, out NetworkUpgradableStat stat)) {
                dataToSend.Add(new StatSyncData(statId, stat.Value));
            }
        }
        TargetOnStatValueChanged(sender, dataToSend);
    }
    
    [Serializable]
    public struct StatSyncData {
        public StatId statId;
        public float value;

        public StatSyncData(StatId id, float statValue) {
            statId = id;
            value = statValue;
        }
    }
}
