/*
 * Keeps spawning bomb friends for the player in a loop until the trait's token is cancelled.
 */
using Cysharp.Threading.Tasks;
using Helpers;
using UnityEngine;

namespace Traits
{
    public class BombFriend : Trait
    {
        private float Timer => GetParam(0);

        private float _time;

        protected override void OnRpcApply()
        {
            SpawnFriendAsync().Forget();
        }

        private async UniTask SpawnFriendAsync()
        {
            var token = TraitCancellationToken;
            // 친구 소환
            while (!token.IsCancellationRequested)
            {
                // Polls every half second for as long as the friend cap is reached.
                while (!token.IsCancellationRequested && !FriendHelper.CanSpawnMore(Player, "Entity_BombFriend_139"))
                    await UniTask.WaitForSeconds(0.5f, false, cancellationToken: token);

                if (token.IsCancellationRequested)
                    return;

                // A timer of zero or less skips the delay, so a freed slot is filled at once.
                var timer = Timer;
                if (timer > 0)
                    await UniTask.WaitForSeconds(timer, false, cancellationToken: token);
                if (token.IsCancellationRequested)
                    return;

                // During production the spawn is put off by one frame and the loop starts over,
                // which repeats both the cap check and the timer delay.
                if (Player != null && Player.State.HasState(global::PlayerState.Production))
                {
                    await UniTask.Yield(PlayerLoopTiming.Update, token);
                    continue;
                }

                FriendHelper.SpawnFriend(Player, "Entity_BombFriend_139");
                TriggerActivateTraitServer(false);
            }
        }
    }
}
