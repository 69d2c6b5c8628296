using System;
using System.Collections.Generic;
using System.Linq;
using Mirror;
using UnityEngine;

/// <summary>
/// The snake boss's curse: the living players are tied into a chain behind one leader. Each
/// follower is pulled along to stay within _linkDistance of the one ahead, and a knockback hits the
/// whole chain. The chain breaks after _chainDuration seconds or when the leader dies.
/// </summary>
public class PlayerSnakeChain : NetworkBehaviour
{
    [SerializeField] private float _linkDistance = 1.2f;
    [SerializeField] private float _chainDuration = 15f;
    private readonly List<Player> _chain = new();
    private float _chainEndTime;

    public event Action<Player> OnChainConnectEvent;
    public event Action OnClearChainEvent;

    public bool IsChainActive => _chain.Count > 0;

    /// <summary>
    /// The server picks a random living player to lead; the others follow in player order.
    /// Returns the leader, or null when nobody can be chained.
    /// </summary>
    public Player InitializeSnakeChain()
    {
        var players = PlayerManager.GetAvailablePlayers().Where(x => x && !x.IsDead).ToList();
        if (players.Count == 0) return null;
        var leader = players[UnityEngine.Random.Range(0, players.Count)];
        players.Remove(leader);
        players.Insert(0, leader);
        RpcSetChain(players.ToArray(), Time.time + _chainDuration);
        return leader;
    }

    public void Clear()
    {
        if (!IsChainActive) return;
        if (NetworkServer.active)
        {
            RpcClearChain();
        }
    }

    [ClientRpc]
    private void RpcSetChain(Player[] players, float endTime)
    {
        _chain.Clear();
        _chain.AddRange(players);
        _chainEndTime = endTime;
        OnChainConnectEvent?.Invoke(_chain[0]);
    }

    [ClientRpc]
    public void RpcClearChain()
    {
        _chain.Clear();
        OnClearChainEvent?.Invoke();
    }

    [ClientRpc]
    public void RpcKnockBack(Vector3 sourcePosition, float distance, float duration)
    {
        foreach (var player in _chain)
        {
            if (player == null || !player.isOwned) continue;
            var direction = ((Vector2)(player.transform.position - sourcePosition)).normalized;
            if (direction == Vector2.zero) direction = Vector2.right;
            player.Move.KnockBack(new AttackEventBuilder()
                .SetTarget(player)
                .SetDamage(0)
                .SetStrength(distance)
                .SetDirection(direction)
                .SetKnockBackTime(duration)
                .Build());
        }
    }

    private void LateUpdate()
    {
        if (!IsChainActive || !NetworkServer.active) return;
        if (Time.time >= _chainEndTime || _chain[0] == null || _chain[0].IsDead)
        {
            Clear();
            return;
        }

        for (int i = 1; i < _chain.Count; i++)
        {
            var ahead = _chain[i - 1];
            var follower = _chain[i];
            if (ahead == null || follower == null || follower.IsDead) continue;
            Vector2 offset = follower.transform.position - ahead.transform.position;
            if (offset.magnitude > _linkDistance)
            {
                Vector2 pulled = (Vector2)ahead.transform.position + offset.normalized * _linkDistance;
                follower.transform.position = new Vector3(pulled.x, pulled.y, follower.transform.position.z);
            }
        }
    }
}
