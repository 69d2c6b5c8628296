/*
 * Keeps a player's experience while the tombstone exists, starting from a snapshot taken in
 * Initialize and growing through AddExp. On the player's next initialization it unsubscribes, adds
 * back any shortfall through CmdAddExp, and then clears its listeners and total.
 */
using System;
using UnityEngine;

/// <summary>
/// 무덤 꺼낼때까지 경험치 저장하는 홀더
/// </summary>
public class TombstoneExpHolder : MonoBehaviour
{
    public event Action<int> OnExpChanged; 
    private int _exp;
    private Player _player;
    
    public void Initialize(Player player)
    {
        _player = player;
        _exp = player.PlayerLevel.Exp;
        _player.OnPlayerInitialized += OnPlayerInitialize;
    }

    private void OnPlayerInitialize(Player player, bool isRevive)
    {
        _player.OnPlayerInitialized -= OnPlayerInitialize;
        // With a snapshot of 120 plus AddExp(30), the total is 150. A player reinitialized at 100
        // gets 50 added, and one at 150 or more gets nothing.
        int missingExp = _exp - player.PlayerLevel.Exp;
        if (missingExp > 0)
        {
            _player.PlayerLevel.CmdAddExp(missingExp);
        }
        OnExpChanged = null;
        _exp = 0;
    }

    public void AddExp(int exp)
    {
        _exp += exp;
        OnExpChanged?.Invoke(_exp);
    }
}
