/*
 * Tallies votes during the night phase. Voting opens when DayCycleManager switches to Night, and
 * it closes and clears the votes on any other status. Clients call Vote as a command that needs no
 * authority. Each connection counts once, and listeners receive the new tally against the
 * connection count.
 */
using Mirror;
using R3;
using R3.Triggers;
using UnityEngine;
using System;
using System.Collections.Generic;
using ZLinq;

public class DaySkipVote : NetworkBehaviour
{
    private readonly List<NetworkConnectionToClient> _votedPlayers = new List<NetworkConnectionToClient>();
    private bool _isVoting;

    private int ConnectionsCount => NetworkServer.connections.Count;

    private void Start()
    {
        NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
    }

    public event Action OnVoteStarted;
    public event Action OnVoteEnded;
    public event Action<int, int> OnVoteCountChanged;

    private void OnStatusChanged(DayCycleType cycleType)
    {
        if (cycleType == DayCycleType.Night)
        {
            OnVoteStarted?.Invoke();
            _isVoting = true;
        }
        else
        {
            OnVoteEnded?.Invoke();
            _isVoting = false;
            _votedPlayers.Clear();
        }
    }

    [Command(requiresAuthority = false)]
    public void Vote(NetworkConnectionToClient sender = null)
    {
        if (!_isVoting)
            return;

        if (_votedPlayers.Contains(sender))
            return;

        _votedPlayers.Add(sender);
        OnVoteCountChanged?.Invoke(_votedPlayers.Count, ConnectionsCount);

        // Emptying the list once every connection has voted lets the same players vote again
        // during the same night.
        if (ConnectionsCount <= _votedPlayers.Count)
        {
            _votedPlayers.Clear();
            return;
        }
    }
}
