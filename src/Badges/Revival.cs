/*
 * Gives each player's death on the server a Params[0] chance, tested through that player's
 * IsLucky, to bring the player back after 0.8 seconds. OnCmdApply hooks the server death event of
 * every current player. A successful roll starts RespawnAsync, which plays a sound, routes an
 * angel effect through CmdCreateEffect to RpcCreateEffect on clients, then respawns the player.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

namespace Badges
{
    public class Revival : Badge
    {
        protected override string UpgradeId => "Badge_Revival";

        private float RespawnChance => Data.Params[0];

        protected override void OnCmdApply()
        {
            foreach (var player in PlayerManager.Players)
            {
                player.Player.OnServerDeadEvent += OnServerDead;
            }
        }

        private void OnServerDead(AttackEvent attack)
        {
            var target = attack.target as Player;
            if (!target.Stat.IsLucky(target, RespawnChance))
            {
                return;
            }

            // Forget runs the respawn without awaiting it, so the death handler returns at once.
            RespawnAsync(target).Forget();
        }

        private async UniTask RespawnAsync(Player target)
        {
            // Each death waits on its own token, so a newer death leaves other pending respawns
            // untouched.
            // Linked to the object's destroy token so the wait ends if the badge is destroyed.
            using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            await UniTask.Delay(TimeSpan.FromSeconds(0.8f), cancellationToken: cancellationTokenSource.Token);
            // If the game ended during the wait, there is no sound, effect or respawn.
            if (NetworkSingleton<GameOverHandler>.Instance.IsGameOver)
            {
                return;
            }

            SoundManager.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.AngelAhhh,
                AudioType = AudioType.SFX,
                Volume = 1.0f,
                MinDistance = 100.0f,
                MaxDistance = 1000.0f,
                Position = Vector3.zero,
            });
            CmdCreateEffect(target.PlayerFootTransform.position, target.gameObject);

            target.Respawn();
        }

        /// <summary>
        /// With requiresAuthority = false, any client may send this command, not only the object's
        /// owner.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdCreateEffect(Vector3 position, GameObject target)
        {
            RpcCreateEffect(position, target);
        }

        [ClientRpc]
        private void RpcCreateEffect(Vector3 position, GameObject target)
        {
            NetworkSingleton<EffectManager>.Instance.CreateAngelEffect(position, Vector3.zero);
        }

        public override bool Weaved() => true;
    }
}
