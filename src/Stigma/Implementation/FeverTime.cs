/*
 * Periodically gives every living player a timed fever of invincibility, attack haste and move
 * swiftness, and shows the time left on clients. On apply, a loop buffs the players, starts a
 * client countdown that writes a reactive string every second, then waits for the interval. The
 * removal token ends both the wait and the countdown.
 */
using System;
using Cysharp.Threading.Tasks;
using LastingEffects;
using Mirror;
using R3;
using UnityEngine;

namespace Stigma.Implementation
{
    public class FeverTime : Stigma<bool>
    {
        protected override string UpgradeId => "Stigma_FeverTime";
        protected override bool InitialState => false;

        protected override bool ConditionObjective(bool state) => state;

        /// <summary>
        /// Params are read by index. Interval and FeverDuration are in minutes: each is multiplied
        /// by 60 before use as seconds.
        /// </summary>
        float Interval => Data.Params[1];
        float FeverDuration => Data.Params[2];
        float AttackSpeedBonus => Data.Params[3];
        float MoveSpeedBonus => Data.Params[4];
        readonly ReactiveProperty<string> _feverCountdown = new(string.Empty);
        ReadOnlyReactiveProperty<string> _feverCountdownCache;

        public override ReadOnlyReactiveProperty<string> ConditionStateString => _feverCountdownCache ??= _feverCountdown.ToReadOnlyReactiveProperty();

        protected override void OnCmdApply() => FeverLoopAsync().Forget();

        async UniTaskVoid FeverLoopAsync()
        {
            // The first fever starts at once on apply, and later ones follow every Interval
            // minutes. The loop ends only when the removal token cancels the wait.
            while (true)
            {
                foreach (var playerController in PlayerManager.Players)
                {
                    if (playerController == null) continue;
                    var player = playerController.Player;
                    // Null controllers, missing players and dead players get no buffs this round
                    // and must wait for the next interval.
                    if (player == null || player.IsDead) continue;
                    NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.transform.position, new CyvaVan.Util.Preset.LanguageNetworkString("Script_FeverTime"), 2f, NPCTextType.Shout);
                    player.LastingEffectHolder.Add(new InvincibleEffect(player, FeverDuration * 60f));
                    player.LastingEffectHolder.Add(new HasteEffect(player, FeverDuration * 60f, AttackSpeedBonus));
                    player.LastingEffectHolder.Add(new SwiftnessEffect(player, FeverDuration * 60f, MoveSpeedBonus));
                }

                RpcStartFeverCountdown(FeverDuration * 60f);

                try
                {
                    await UniTask.WaitForSeconds(Interval * 60, cancellationToken: RemoveCancellationToken);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        [ClientRpc]
        void RpcStartFeverCountdown(float durationSeconds) => FeverCountdownAsync(durationSeconds).Forget();

        async UniTaskVoid FeverCountdownAsync(float durationSeconds)
        {
            var remaining = durationSeconds;
            try
            {
                while (remaining > 0)
                {
                    // For example, 90 remaining seconds shows as 1:30, and 5 shows as 0:05 because
                    // seconds are padded to two digits.
                    var minutes = (int)(remaining / 60);
                    var seconds = (int)(remaining % 60);
                    _feverCountdown.Value = $"{minutes}:{seconds:D2}";
                    await UniTask.WaitForSeconds(1f, cancellationToken: RemoveCancellationToken);
                    remaining--;
                }
            }
            catch (OperationCanceledException)
            {
                // ignored
            }
            finally
            {
                // Runs on both a normal finish and a cancellation, so the display is cleared
                // whether the countdown ran out or the stigma was removed.
                _feverCountdown.Value = string.Empty;
            }
        }
    }
}
