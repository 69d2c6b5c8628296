/*
 * Counts each kick event from the local player's kick component toward the repeat target set on
 * the RepeatPhase base. The direction passed with the event is ignored.
 */
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public class KickPhase : RepeatPhase
    {
        private global::Player _player;

        protected override void OnStartPhase()
        {
            _player = LocalPlayer.Player;
            _player.Kick.OnKickEvent += OnKick;
        }

        private void OnKick(Vector3 vector)
        {
            CurrentRepeat.Value++;
        }

        protected override void OnEndPhase()
        {
            if (_player != null)
            {
                _player.Kick.OnKickEvent -= OnKick;
            }
        }
    }
}
