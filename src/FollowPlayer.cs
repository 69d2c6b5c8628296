/*
 * Moves this object every frame onto the local player, or onto that player's tombstone sprite
 * while dead, and to the world origin when neither exists. Start waits for the local player, then
 * the player's revive and tombstone events swap which target is held.
 */
using _02.Scripts.Core.Character.Player;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class FollowPlayer : MonoBehaviour
{
    private Player _targetPlayer;
    private Tombstone _targetTombstone;
    
    private async void Start()
    {
        await PlayerManager.WaitForLocalPlayerAsync();
        _targetPlayer = LocalPlayer.Player;
        _targetPlayer.OnPlayerInitialized += OnPlayerRevive;
        _targetPlayer.OnTombstoneInitialized += OnPlayerDead;
    }

    private void OnPlayerRevive(Player player, bool isRevive)
    {
        _targetPlayer = player;
        _targetTombstone = null;
    }
    
    private void OnPlayerDead(Tombstone tombstone)
    {
        _targetTombstone = tombstone;
        _targetPlayer = null;
    }

    private void Update()
    {
        // Unity's boolean test on a component is also false for destroyed objects, so a destroyed
        // target falls through to the next case.
        if(_targetPlayer)
            transform.position = _targetPlayer.Center.position;
        else if (_targetTombstone)
            transform.position = _targetTombstone.TombStoneItem.itemSpriteTransform.position;
        else
            transform.position = Vector3.zero;
    }
}
