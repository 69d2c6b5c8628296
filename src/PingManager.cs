/*
 * Every client's Update reads the ping key and sends the local player to the server. The server
 * records an end time and tells all clients, which list the pinger and show the ping. The server's
 * Update then sends each expired pinger back out for removal. Trait pings travel as an id and are
 * looked up again on each client.
 */
using System;
using System.Collections.Generic;
using CyvaVan.Data;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using UnityEngine;

/// <summary>
/// Player pings. The local player's ping key calls for help: every client hears of it through
/// OnPlayerPing, and the pinger stays in PingingPlayers for _pingDuration seconds (AI teammates
/// come to it). PingTrait shows a trait's icon above a player.
/// </summary>
public class PingManager : NetworkSingleton<PingManager>
{
    /// <summary>
    /// Sets both the server's expiry and the shown ping's lifetime.
    /// </summary>
    [SerializeField] private float _pingDuration = 6f;
    [SerializeField] private Color _playerPingColor = Color.white;
    [SerializeField] private Color _traitPingColor = Color.white;
    [SerializeField] private float _pingScale = 0.15f;
    private readonly LazyAddressable<GameObject> _lazyPing = new("Ping_Prefab");
    /// <summary>
    /// Only the server fills this, because only the command writes it.
    /// </summary>
    private readonly Dictionary<Player, float> _pingEndTimes = new();

    public readonly List<Player> PingingPlayers = new();
    public event Action<Player> OnPlayerPing;

    private void Update()
    {
        // Any client may call the command, since it needs no authority.
        if (LocalPlayer.Player != null && Controls.Instance.Etc.Ping.WasPressedThisFrame())
        {
            CmdPlayerPing(LocalPlayer.Player);
        }

        if (!NetworkServer.active || PingingPlayers.Count == 0) return;
        // The loop walks backwards so that removals during it leave the indices still to be
        // visited in place.
        for (int i = PingingPlayers.Count - 1; i >= 0; i--)
        {
            var player = PingingPlayers[i];
            // Expires a pinger that is gone, has no end time, or whose time is up.
            if (player == null || !_pingEndTimes.TryGetValue(player, out var endTime) || Time.time >= endTime)
            {
                RpcRemovePinger(player);
            }
        }
    }

    [Command(requiresAuthority = false)]
    private void CmdPlayerPing(Player player)
    {
        if (player == null || player.IsDead) return;
        // A repeat ping only pushes the end back: pings at 10 s and 13 s end at 19 s.
        _pingEndTimes[player] = Time.time + _pingDuration;
        RpcPlayerPing(player);
    }

    [ClientRpc]
    private void RpcPlayerPing(Player player)
    {
        if (player == null) return;
        // A repeat ping adds no second entry but still shows a new ping and raises the event.
        if (!PingingPlayers.Contains(player))
        {
            PingingPlayers.Add(player);
        }
        ShowPing(player.transform, _playerPingColor, null);
        OnPlayerPing?.Invoke(player);
    }

    [ClientRpc]
    private void RpcRemovePinger(Player player)
    {
        PingingPlayers.Remove(player);
        if (player != null) _pingEndTimes.Remove(player);
    }

    /// <summary>
    /// A local ping is shown only here; the others are shown to every player.
    /// </summary>
    public void PingTrait(Data.Traits.Trait trait, TraitPingType pingType, Player player)
    {
        if (trait == null || player == null) return;
        if (pingType == TraitPingType.LocalTemp)
        {
            // Shown on this client only, with no network message.
            ShowPing(player.transform, _traitPingColor, trait.Icon.Value);
            return;
        }
        CmdPingTrait(trait.Id, player);
    }

    [Command(requiresAuthority = false)]
    private void CmdPingTrait(string traitId, Player player)
    {
        RpcPingTrait(traitId, player);
    }

    [ClientRpc]
    private void RpcPingTrait(string traitId, Player player)
    {
        var trait = Database.Search<Data.Traits.Trait>(traitId);
        // Shows nothing when the id is not found or the player is gone.
        if (trait == null || player == null) return;
        ShowPing(player.transform, _traitPingColor, trait.Icon.Value);
    }

    private void ShowPing(Transform target, Color color, Sprite icon)
    {
        // Takes a pooled ping and gives it _pingDuration, so it lasts about as long as the
        // server's record.
        var ping = PoolManager.Get(_lazyPing.Value).GetComponent<Ping>();
        ping.Initialize(color, icon, _pingDuration, _pingScale);
        ping.SetTarget(target);
    }
}
