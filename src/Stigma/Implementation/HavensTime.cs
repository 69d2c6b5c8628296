/*
 * Slows the whole game to a fifth of normal speed when exactly one player is left alive, while
 * that survivor keeps normal real-time speed and gets attack and move speed modifiers. A budget in
 * real seconds (_timer) is refilled at each day start and combat start. A refill with one
 * survivor, or a player death that leaves one survivor, starts the effect, and OnUpdate spends the
 * budget until the effect ends. ApplyTimeScale adds the stat modifiers, and the server removes
 * them and counts the objective in ReverseTimeScale. RpcApplyTimeScale and RpcReverseTimeScale
 * relay the tweens, post-processing and sound to clients. _isApplied guards every start and end
 * path.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Helpers;
using Mirror;
using R3;
using Scripts.Util;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using ZLinq;

namespace Stigma.Implementation {
    public class HavensTime : Stigma<int> {
        /// <summary>
        /// Target Time.timeScale during the effect. fixedDeltaTime is scaled by the same factor
        /// (0.02 × 0.2 = 0.004), so physics keeps stepping at its normal real-time rate.
        /// </summary>
        private const float TimeMultiplier = 0.2f;

        /// <summary>
        /// Owns the tweens and the per-frame OnUpdate loop of the current start or end phase. It is
        /// linked to destroyCancellationToken, so they also stop when this object is destroyed.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;
        /// <summary>
        /// Set by the first start call and cleared last in ResetVisuals. Repeated RPCs or events
        /// therefore neither stack the effect nor undo it twice.
        /// </summary>
        private bool _isApplied;
        private SoundObject _soundObject;
        private Player _targetPlayer;
        /// <summary>
        /// Remaining slow-time budget in real seconds. ResetVisuals zeroes it, so once the effect
        /// ends a new kill cannot restart it until RefillAndTryApply sets it back to MaxTime.
        /// </summary>
        private float _timer;

        protected override string UpgradeId => "Stigma_HavensTime";
        protected override int InitialState => 1;

        private float MaxTime => Data.Params[1];

        private float AttackSpeedFactor => Data.Params[2];
        private float MoveSpeedFactor => Data.Params[3];

        /// <summary>
        /// Inverse of TimeMultiplier (5 × 0.2 = 1). It is applied to the survivor's movement input,
        /// animators and TimeManager.InverseTimeScale so they keep normal real-time speed while the
        /// world is slowed.
        /// </summary>
        private static float OriginMultiplier => 5f;

        protected override bool ConditionObjective(int state) {
            // InitialState is 1 and the server decrements ConditionState once per finished slow
            // time. The objective therefore holds after the first completed effect and stays met
            // as the count goes below zero.
            return state <= 0;
        }

        protected override void OnRpcApply() {
            LivingEntityManager.OnClientKill += OnClientKill;
            if (NetworkSingleton<DayCycleManager>.IsExist) NetworkSingleton<DayCycleManager>.Instance.OnDayStart += OnDayStart;
            GameEvent.Subscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
            // Only entries whose Player is set get the handler, and OnRpcRemove uses the same
            // filter to unsubscribe.
            PlayerManager.Players.Where(x => x.Player).ToList().ForEach(x => x.Player.OnPlayerInitialized += OnPlayerInitialized);

            // Covers gaining the stigma while only one player is already alive.
            RefillAndTryApply();
        }

        private void OnDayStart(int day) {
            // The order matters. ApplyTimeScale returns early while _isApplied is set, and
            // ResetVisuals zeroes _timer, so the refill must come after the end to take effect.
            EndSlowTime();
            RefillAndTryApply();
        }

        private void OnCombatStart(InGameEvent.UnderworldEvent.OnCombatStartEvent e) {
            EndSlowTime();
            RefillAndTryApply();
        }

        private void OnPlayerInitialized(Player player, bool isRevive) {
            // A player being initialized, for example on revive, ends any running slow time
            // without refilling the budget.
            EndSlowTime();
        }

        /// <summary>
        /// The server ends the slow time everywhere; a client only resets its own visuals.
        /// </summary>
        private void EndSlowTime() {
            if (NetworkServer.active) {
                ReverseTimeScale();
                RpcReverseTimeScale();
            }
            else
                ResetVisuals();
        }

        /// <summary>
        /// Refills the budget and, with one player alive, starts the slow time from the server.
        /// </summary>
        private void RefillAndTryApply() {
            _timer = MaxTime;

            // _timer was just set to MaxTime, so this branch runs when one player is alive and the
            // budget is positive.
            if (PlayerManager.Players.Count(x => !x.Player.IsDead) == 1 && _timer > 0f) {
                _targetPlayer = PlayerManager.Players.First(x => !x.Player.IsDead).Player;

                if (NetworkServer.active) {
                    ApplyTimeScale();
                    RpcApplyTimeScale();
                }
            }
        }

        private void OnClientKill(AttackEvent attackEvent, int survivorCount) {
            // Only player deaths count. survivorCount is the number of players left after this
            // kill.
            if (attackEvent.target is not Player) return;

            if (survivorCount != 1) return;

            // An empty budget means the effect has already run since the last refill.
            if (_timer <= 0f) return;

            _targetPlayer = PlayerManager.Players.First(x => !x.Player.IsDead).Player;

            ApplyTimeScale();
            // The command needs no authority, so any client that saw the kill can ask the server
            // to broadcast the start. The local ApplyTimeScale call has already begun the effect
            // on this machine.
            CmdApplyTimeScale();
        }

        [Command(requiresAuthority = false)]
        private void CmdApplyTimeScale() {
            RpcApplyTimeScale();
        }

        [ClientRpc]
        private void RpcApplyTimeScale() {
            // The host already ran ApplyTimeScale itself, so it skips this copy.
            if (NetworkServer.active) return;

            if (_isApplied) return;

            _isApplied = true;

            // The survivor reference is not sent, so each client looks it up itself. This path
            // adds only visuals, not stat modifiers or the angel UI.
            _targetPlayer = PlayerManager.Players.First(x => !x.Player.IsDead).Player;

            ClientApplyTimeScale();
        }

        private void ApplyTimeScale() {
            if (_isApplied) return;

            _isApplied = true;


            // Both modifiers use this stigma as their source, so RemoveStatModifierFromSource in
            // ReverseTimeScale removes exactly them.
            _targetPlayer.Stat.AttackSpeed.AddStatModifier(new StatModifierMultiplicative(this, AttackSpeedFactor));
            _targetPlayer.Stat.MoveSpeed.AddStatModifier(new StatModifierMultiplicative(this, MoveSpeedFactor));

            MonoSingleton<AngelEffectUI>.Instance.CallAngelUI();

            ClientApplyTimeScale();
        }

        private void ClientApplyTimeScale() {
            // Stops any tweens and OnUpdate loop still running from a previous phase before new
            // ones start on the same properties.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            // SetUpdate(true) runs these tweens on unscaled time, so the one-second ramp to 0.2 is
            // not itself slowed by the falling timeScale.
            DOTween.To(() => Time.timeScale, x => Time.timeScale = x,
                    TimeMultiplier, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            DOTween.To(() => Time.fixedDeltaTime, x => Time.fixedDeltaTime = x,
                    0.02f * TimeMultiplier, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            DOTween.To(() => MonoSingleton<TimeManager>.Instance.InverseTimeScale,
                    x => MonoSingleton<TimeManager>.Instance.InverseTimeScale = x,
                    OriginMultiplier, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            _targetPlayer.Move.MoveProcessor.Add(MoveProcessor);
            _targetPlayer.GetComponentsInChildren<Animator>().ToList().ForEach(x => x.speed = OriginMultiplier);

            MonoSingleton<GlobalVolume>.Instance.TryGetProfile<ColorAdjustments>(out ColorAdjustments colorAdjustments);

            // The filter snaps to black and fades back to white over 2 seconds as a flash.
            // Meanwhile saturation drains from 0 to -40 over 3 seconds.
            colorAdjustments.colorFilter.value = Color.black;
            colorAdjustments.colorFilter.DOColor(Color.white, 2f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            colorAdjustments.saturation.DOFloat(-40f, 3f)
                .SetUpdate(true)
                .From(0f)
                .WithCancellation(_cancellationTokenSource.Token);

            MonoSingleton<GlobalVolume>.Instance.TryGetProfile<LensDistortion>(out LensDistortion lensDistortion);

            lensDistortion.intensity.value = 0f;
            lensDistortion.intensity.DOFloat(-0.2f, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            MonoSingleton<GlobalVolume>.Instance.TryGetProfile<ChromaticAberration>(
                out ChromaticAberration chromaticAberration);

            chromaticAberration.intensity.value = 0f;
            chromaticAberration.intensity.DOFloat(0.4f, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            NetworkSingleton<ShockwaveManager>.Instance.LocalShockwave(_targetPlayer.transform.position, 0.02f, 3f,
                new Vector2(20f, 20f));

            // Runs OnUpdate every frame until _cancellationTokenSource is cancelled, which
            // ResetVisuals and OnRpcRemove do.
            UpdateEventHelper.Create(OnUpdate, PlayerLoopTiming.Update, _cancellationTokenSource.Token);


            // Background music stays paused for the duration and is resumed in ResetVisuals.
            MonoSingleton<SoundManager>.Instance.PauseAllAudioSource(AudioType.BGM);
            _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                AudioType = AudioType.SFX,
                SoundEnum = SoundEnum.Speedster,
                MinDistance = 100,
                MaxDistance = 200f,
                Volume = 1f,
                IsRandomPitch = false,
                Position = Vector3.zero
            });

            NetworkSingleton<EffectManager>.Instance.CreateAngelEffect(_targetPlayer.PlayerFootTransform.position,
                Vector3.zero);
        }

        private void OnUpdate() {
            if (!_isApplied) return;

            // Unscaled delta spends the budget in real seconds. With MaxTime 3 the effect lasts 3
            // real seconds, even though game time advances only 0.6 seconds at a 0.2 time scale.
            _timer -= Time.unscaledDeltaTime;

            if (_timer > 0f) return;

            // Each machine counts down its own timer. Only the server removes modifiers and
            // decrements the objective counter.
            if (NetworkServer.active) {
                ReverseTimeScale();
            }
            else {
                ResetVisuals();
            }
        }

        [ClientRpc]
        private void RpcReverseTimeScale() {
            // The host already reaches ResetVisuals through ReverseTimeScale.
            if (NetworkServer.active) return;

            ResetVisuals();
        }

        /// <summary>
        /// Server-side end of the effect: stat modifiers, visuals, then the objective counter.
        /// </summary>
        private void ReverseTimeScale() {
            if (!_isApplied) return;

            // The stat removal must run before ResetVisuals nulls _targetPlayer.
            if (_targetPlayer != null) {
                _targetPlayer.Stat.AttackSpeed.RemoveStatModifierFromSource(this);
                _targetPlayer.Stat.MoveSpeed.RemoveStatModifierFromSource(this);
            }

            ResetVisuals();

            ConditionState--;
        }

        private void ResetVisuals() {
            if (!_isApplied) return;

            _timer = 0f;

            // The old source is cancelled and replaced, so the exit tweens below get a fresh token
            // that a later start can cancel.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource =
                CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

            // Returns time scale, fixed step and inverse scale to 1, 0.02 and 1 over one unscaled
            // second.
            DOTween.To(() => Time.timeScale, x => Time.timeScale = x,
                    1f, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            DOTween.To(() => Time.fixedDeltaTime, x => Time.fixedDeltaTime = x,
                    0.02f, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            DOTween.To(() => MonoSingleton<TimeManager>.Instance.InverseTimeScale,
                    x => MonoSingleton<TimeManager>.Instance.InverseTimeScale = x,
                    1f, 1f)
                .SetUpdate(true)
                .WithCancellation(_cancellationTokenSource.Token);

            // Undoes the survivor's 5× movement processor and animator speed when a survivor is
            // set.
            if (_targetPlayer != null) {
                _targetPlayer.Move.MoveProcessor.Remove(MoveProcessor);
                _targetPlayer.GetComponentsInChildren<Animator>().ToList().ForEach(x => x.speed = 1f);
            }

            MonoSingleton<GlobalVolume>.Instance.TryGetProfile<ColorAdjustments>(out ColorAdjustments colorAdjustments);

            // Each out value is null when the volume lacks that override, and its block is then
            // skipped.
            if (colorAdjustments != null) {
                colorAdjustments.colorFilter.value = Color.white;
                colorAdjustments.colorFilter.DOColor(Color.white, 1f)
                    .SetUpdate(true)
                    .WithCancellation(_cancellationTokenSource.Token);

                colorAdjustments.saturation.DOFloat(0f, 1f)
                    .SetUpdate(true)
                    .From(-40f)
                    .WithCancellation(_cancellationTokenSource.Token);
            }

            MonoSingleton<GlobalVolume>.Instance.TryGetProfile<LensDistortion>(out LensDistortion lensDistortion);

            if (lensDistortion != null) {
                lensDistortion.intensity.value = -0.2f;
                lensDistortion.intensity.DOFloat(0f, 1f)
                    .SetUpdate(true)
                    .WithCancellation(_cancellationTokenSource.Token);
            }

            MonoSingleton<GlobalVolume>.Instance.TryGetProfile<ChromaticAberration>(
                out ChromaticAberration chromaticAberration);

            if (chromaticAberration != null) {
                chromaticAberration.intensity.value = 0.4f;
                chromaticAberration.intensity.DOFloat(0f, 1f)
                    .SetUpdate(true)
                    .WithCancellation(_cancellationTokenSource.Token);
            }

            // Passing false resumes the background music paused at the start.
            MonoSingleton<SoundManager>.Instance.PauseAllAudioSource(AudioType.BGM, false);

            // Fades the slow-time sound out over 0.5 seconds.
            if (_soundObject != null) _soundObject.StopSound(true, 0.5f);

            // Cleared last, so the guard at the top lets this reset run once per effect.
            _isApplied = false;
            _targetPlayer = null;
        }

        protected override void OnRpcRemove() {
            // Stops the per-frame countdown and running tweens before the effect is undone and the
            // handlers are removed.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = null;
            // On the server this also removes the modifiers and decrements ConditionState.
            if (_isApplied)
                ReverseTimeScale();

            GameEvent.Unsubscribe<InGameEvent.UnderworldEvent.OnCombatStartEvent>(OnCombatStart);
            LivingEntityManager.OnClientKill -= OnClientKill;
            if (NetworkSingleton<DayCycleManager>.IsExist)
                NetworkSingleton<DayCycleManager>.Instance.OnDayStart -= OnDayStart;
            PlayerManager.Players.Where(x => x.Player)
                .ToList()
                .ForEach(x => x.Player.OnPlayerInitialized -= OnPlayerInitialized);
        }

        private static void MoveProcessor(Vector2 value, Action<Vector2> next) {
            // Scales the survivor's movement by 5 before passing it down the chain. Input (1, 0)
            // becomes (5, 0) and, at a 0.2 time scale, covers the normal distance per real second.
            next(value * OriginMultiplier);
        }
    }
}
