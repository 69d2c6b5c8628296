/*
 * Counts each roll that the local player's roll component reports through its RPC roll event
 * toward the repeat target. The roll vector is ignored, and the handler is removed on end if start
 * has run.
 */
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public class RollPhase : RepeatPhase
    {
        private PlayerRoll _playerRoll;
        protected override void OnStartPhase()
        {
            _playerRoll = LocalPlayer.Player.PlayerRoll;
            _playerRoll.OnRpcRoll += OnRoll;
        }

        private void OnRoll(Vector3 obj)
        {
            CurrentRepeat.Value++;
        }

        protected override void OnEndPhase()
        {
            if (_playerRoll != null)
            {
                _playerRoll.OnRpcRoll -= OnRoll;
            }
        }
    }
}
