/*
 * Makes the player invincible on the server after each hit it takes. The player stays invincible
 * for the hit's knockback time, with a minimum of 0.2 seconds. A new hit cancels the running timer
 * and starts a fresh one.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Serialization;

namespace InGameEvent.Player
{
    [RequireComponent(typeof(global::Player))]
    public class PlayerKnockbackInvincible : MonoBehaviour
    {
        private global::Player _player;
        System.Threading.CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Counts the timers that have been started. Only the most recent timer may clear the flag.
        /// </summary>
        private int _invincibleVersion;

        private void Start()
        {
            _player = GetComponent<global::Player>();
            _player.OnServerDamageTaken += OnDamageReceived;
        }

        private void OnDamageReceived(AttackEvent attackEvent)
        {
            // The old source is cancelled before it is replaced. The new one is linked to object
            // destruction, so the wait also ends when the object is destroyed.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource =
                System.Threading.CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            MakeInvincibleAsync(attackEvent, _cancellationTokenSource.Token).Forget();
        }

        private async UniTask MakeInvincibleAsync(AttackEvent attackEvent, System.Threading.CancellationToken token)
        {
            // Taken before the await, so a later hit raises the counter and this timer's finally
            // leaves the flag alone.
            int version = ++_invincibleVersion;
            _player.IsInvincible = true;
            try
            {
                // A knockback of 0.05 waits 0.2 s, and a knockback of 0.5 waits 0.5 s.
                await UniTask.Delay(TimeSpan.FromSeconds(Mathf.Max(attackEvent.knockBackTime, 0.2f)), false,
                    PlayerLoopTiming.Update, token);
            }
            finally
            {
                // Cleared in finally only by the latest timer, so a timer cancelled by a later hit
                // leaves the flag to the newer timer.
                if (version == _invincibleVersion)
                {
                    _player.IsInvincible = false;
                }
            }
        }
    }
}
