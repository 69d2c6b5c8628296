/*
 * Runs named local callbacks and relays only the name through the server to every other connected
 * client, which then runs its own callbacks registered under that name.
 */
using System.Collections.Generic;
using Mirror;
using UnityEngine;

public class UIEventBroadCaster : NetworkBehaviour
{
    private readonly Dictionary<string, System.Action> _events = new Dictionary<string, System.Action>();

    public void On(string eventName, System.Action action)
    {
        // A null entry lets += work for a new name; adding the same action twice makes it run
        // twice.
        _events.TryAdd(eventName, default);
        _events[eventName] += action;
    }

    public void UnSubscribe(string eventName, System.Action action)
    {
        if (_events.ContainsKey(eventName))
        {
            _events[eventName] -= action;
        }
    }

    /// <summary>
    /// 全クライアントにイベントを通知
    /// </summary>
    /// <param name="eventName"></param>
    public void BroadcastToOthers(string eventName)
    {
        if (_events.TryGetValue(eventName, out var localAction))
        {
            localAction?.Invoke();
        }
        // Local handlers already ran above, so the server skips the sender's connection.
        CmdBroadcast(eventName);
    }

    /// <summary>
    /// requiresAuthority = false lets any client call this, and Mirror fills sender with the
    /// calling connection.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdBroadcast(string eventName, NetworkConnectionToClient sender = null)
    {
        foreach (var connection in NetworkServer.connections.Values)
        {
            if (connection != sender)
            {
                TargetBroadcast(connection, eventName);
            }
        }
    }

    [TargetRpc]
    private void TargetBroadcast(NetworkConnectionToClient target, string eventName)
    {
        if (_events.TryGetValue(eventName, out var action) && action != null)
        {
            action();
        }
    }
}
