/*
 * Badge whose effect reaches only a registered set of players. AddPlayer and RemovePlayer edit the
 * set, and once the server apply hook has run they also apply or remove the effect on that player
 * at once. The apply and remove hooks sweep the whole set.
 */
using System.Collections.Generic;
using UnityEngine;

public abstract class PartiallyApplicableBadge : Badge
{
    private bool _isApplied;

    private HashSet<Player> AppliedPlayers { get; } = new HashSet<Player>();

    protected abstract void ApplyToPlayer(Player player);
    protected abstract void RemoveFromPlayer(Player player);

    public void AddPlayer(Player player)
    {
        bool added = AppliedPlayers.Add(player);

        // A player already in the set is not applied twice, and before apply the player is only
        // remembered.
        if (added && _isApplied)
        {
            ApplyToPlayer(player);
        }
    }

    public void RemovePlayer(Player player)
    {
        AppliedPlayers.Remove(player);

        if (_isApplied)
        {
            RemoveFromPlayer(player);
        }
    }

    protected override void OnCmdApply()
    {
        base.OnCmdApply();

        foreach (var player in AppliedPlayers)
        {
            ApplyToPlayer(player);
        }

        _isApplied = true;
    }

    protected override void OnCmdRemove()
    {
        base.OnCmdRemove();

        foreach (var player in AppliedPlayers)
        {
            RemoveFromPlayer(player);
        }

        _isApplied = false;
    }

    public bool IsAppliedTo(Player player)
    {
        return AppliedPlayers.Contains(player);
    }
}
