/*
 * Runs the dice phase of the boss fight. The server makes the boss invincible and sends every
 * client one seed. Each client then turns the boss into a box, builds the dice HUD and dice
 * controller from that seed, and runs a timer until the dice are completed or time runs out.
 * Success sends the boss into groggy. On timeout, the server damages and confuses the players
 * after a delay. Both controllers are found on the same GameObject in Awake, and each is disposed
 * both when the timer loop ends and in the stop paths.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util;
using Mirror;
using Plugins.Script.Main.Audio;
using Prototype.Boss.DiceBoss.Controller;
using R3;
using UnityEngine;
using System.Linq;

namespace Prototype.Boss.DiceBoss.Skill
{
    /// <summary>
    /// Skill for spawning dice and handling dice rolling mechanics
    /// </summary>
    public class SpawnDices : BossSkill<DiceBoss>
    {
        #region Serialized Fields

        [SerializeField] private uint diceCount = 2;
        [SerializeField] private DiceHudContainer diceHudContainerPrefab;
        [SerializeField] private DiceHud diceHudPrefab;
        /// <summary>
        /// The x value is the lowest health ratio and y is the highest at which the skill can be
        /// attacked; indexing a Vector2 with [0] and [1] reads x and y.
        /// </summary>
        [SerializeField] private Vector2 availableHealthRange = new Vector2(0.25f, 0.75f);
        [SerializeField] private Monster.BOSS.EntityForceShield entityForceShield;
        [SerializeField] private float skillTimerDuration = 30f;

        #endregion

        #region Internal State

        /// <summary>
        /// Loaded lazily by key, and only read inside the client RPCs that spawn the explosion
        /// effects.
        /// </summary>
        private readonly LazyAddressable<GameObject> _diceConfuseExplosion = new("DiceConfuseExplosion");
        private readonly LazyAddressable<GameObject> _playerDiceConfuseExplosion =
            new("PlayerDiceConfuseExplosion");
        private BossDiceHudController _bossDiceHudController;
        private BossDiceController _bossDiceController;

        #endregion
        
        /// <summary>
        /// Set by RpcDoSkillWithSeed before RpcSkill starts, so the HUD and the dice controller on
        /// every client get the same value.
        /// </summary>
        private int _seed;

        #region Properties

        public override bool IsAttackable
        {
            get
            {
                var hp = Boss.CurrentEntity.Health;
                var mhp = Boss.CurrentEntity.Stat.MaxHealth.Value;
                // With a max health of 1000 and health at 600, the ratio is 0.6, which is inside
                // the default 0.25 to 0.75 range.
                var ratio = hp / mhp;

                if (ratio < availableHealthRange[0] || ratio > availableHealthRange[1])
                    return false;

                // Inside the health range, the skill also needs the dice controller to report
                // completion and the animator's current tag to be Big.
                return _bossDiceController.IsCompleted && Boss.StateEventProxy.GetCurrentTagHash() == AnimatorHash.Big;
            }
        }

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            _bossDiceHudController = GetComponent<BossDiceHudController>();
            _bossDiceController = GetComponent<BossDiceController>();
        }

        #endregion

        #region Skill Core

        protected override UniTask Skill(CancellationToken cancellationToken)
        {
            Boss.CurrentEntity.IsInvincible = true;
            // The server's frame count becomes the shared seed, so every client builds the same
            // dice.
            RpcDoSkillWithSeed(Time.frameCount);
            return UniTask.CompletedTask;
        }

        [ClientRpc]
        private void RpcDoSkillWithSeed(int seed)
        {
            _seed = seed;
            // RpcSkill is called directly on each client here rather than sent over the network;
            // Forget lets the RPC return at once.
            RpcSkill(SkillCancellationTokenSource.Token).Forget();
        }

        /// <summary>
        /// Main skill execution logic - initializes dice and handles timer
        /// </summary>
        protected override async UniTask RpcSkill(CancellationToken cancellationToken)
        {
            // Prevent boss movement
            Boss.BossMove.StopMove();

            // Transform boss into box form
            await Boss.Control.MakeItBox(cancellationToken);

            // Initialize dice HUD and container
            CurrentEntity.RpcSetIsHide(true, this);

            // Linq First throws if the singleton has no active HP slider, so one must exist before
            // this skill runs.
            await _bossDiceHudController.InitializeAsync(
                diceHudContainerPrefab,
                diceHudPrefab,
                NetworkSingleton<BossHpSlider>.Instance.ActiveHpSliders.First().transform,
                Boss.CurrentEntity, diceCount, _seed
            );

            // Runs after the HUD has finished initializing, because the dice controller is given
            // the HUD controller.
            _bossDiceController.Initialize(_seed, _bossDiceHudController, diceCount, skillTimerDuration);
            entityForceShield.IsActive.Value = true;

            // The clock sound loops until the finally block stops it.
            var clockSound = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                { SoundEnum = SoundEnum.Dice_Clock, AudioType = AudioType.UISFX, Position = Vector3.zero, Volume = 1f, Loop = true, IsRandomPitch = false, MinDistance = 3000, MaxDistance = 3000 });

            // Track timer state for cleanup
            var skillCancelled = false;
            var isTimeout = false;

            try
            {
                var timer = 0f;
                // Each frame adds deltaTime and refills the gauge; with a 30 second limit, a timer
                // of 12 gives a fill of 0.6.
                while (timer < skillTimerDuration)
                {
                    if (_bossDiceController.IsCompleted)
                        break;

                    timer += Time.deltaTime;
                    if (_bossDiceHudController.Container != null)
                        _bossDiceHudController.Container.TimeLimitGaugeFillAmount = 1f - timer / skillTimerDuration;
                    await UniTask.Yield(cancellationToken);
                }

                // This counts as a timeout only if the loop ran out of time without completion; an
                // early break leaves isTimeout false.
                if (timer >= skillTimerDuration && !_bossDiceController.IsCompleted)
                    isTimeout = true;
            }
            catch (OperationCanceledException)
            {
                // This flag keeps a cancelled skill from sending the boss into groggy below.
                skillCancelled = true;
            }
            finally
            {
                // Clean up dice objects based on skill completion status
                CurrentEntity.RpcSetIsHide(false, this);
                clockSound?.StopSound(true, 0.5f);
                entityForceShield.IsActive.Value = false;
                // On timeout, any pending confirmation on every HUD die is cancelled.
                if (isTimeout && _bossDiceHudController.Container != null)
                    foreach (var dice in _bossDiceHudController.Container.Dices)
                        dice.DiceHud.CancelConfirmation(true);

                // Server executes failure logic when timeout occurs
                if (NetworkServer.active && isTimeout)
                {
                    // Runs only on the server, because it deals damage and sends RPCs to clients.
                    ExecuteFailureLogic();
                    CurrentEntity.RpcSetIsHide(false, this); // Ensure the entity reappears
                    BossWatch.SetWatchDir(Vector2.right); // Boss watches right after confuse
                    Boss.BossAnimator.SetTrigger(AnimatorHash.Show); // Play show animation when leaving confuse state
                }

                // The dice controller is disposed before the HUD; isTimeout is passed as the
                // failure flag.
                await _bossDiceController.DisposeAsync(isTimeout);
                await _bossDiceHudController.DisposeAsync();
                if (NetworkServer.active)
                {
                    // Tells the clients to run StopSkillAsync, which disposes again and, on the
                    // server, clears the invincibility set in Skill.
                    RpcStopSkill(isTimeout);
                }
            }

            // Only go to groggy if skill was completed successfully (not confused or cancelled)
            if (!skillCancelled && !isTimeout)
            {
                Boss.GoGoGroggy();
            }
        }

        /// <summary>
        /// Server executes failure logic when timeout occurs
        /// </summary>
        [Server]
        private void ExecuteFailureLogic()
        {
            RpcCrateWorldConfuseEffect();
            ConfuseEffect().Forget();
        }

        private async UniTask ConfuseEffect()
        {
            // Waits 2.2 seconds, tied to this object's destroy token; if the boss has died by
            // then, no damage is dealt.
            await UniTask.WaitForSeconds(2.2f, false, PlayerLoopTiming.Update, destroyCancellationToken);
            if (Boss.CurrentEntity.IsDead)
                return;
            // Each non-null player takes damage that ignores rolling, gets an explosion effect at
            // its center, and is confused by the boss.
            foreach (var p in PlayerManager.Players)
            {
                if (p == null || p.Player == null)
                    continue;

                // Apply explosion damage to player
                p.Player.TakeDamage(GetAttackEvent().SetDamageType(DamageType.IgnoreRolling).Build());
                RpcCrateConfuseEffect(p.Player.CenterPos);
                Boss.AddConfuseEffect(p.Player);
            }
        }

        [ClientRpc]
        private void RpcCrateConfuseEffect(Vector3 pos)
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_playerDiceConfuseExplosion.Value.gameObject, pos);
        }
        
        [ClientRpc]
        private void RpcCrateWorldConfuseEffect()
        {
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_diceConfuseExplosion.Value.gameObject, Vector3.zero);
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
                { SoundEnum = SoundEnum.Dice_Confuse, Position = transform.position, Volume = 1, MinDistance = 30 });
        }

        #endregion

        #region Cleanup & Termination

        /// <summary>
        /// Disposes both controllers without waiting for them, turns off the shield, resets the box
        /// and translate triggers and shows the entity again; only the server clears invincibility.
        /// </summary>
        public override void StopSkill()
        {
            _bossDiceHudController.DisposeAsync().AsUniTask().Forget();
            _bossDiceController.DisposeAsync(isFailure: false).AsUniTask().Forget();
            entityForceShield.IsActive.Value = false;
            Boss.BossAnimator.ResetTrigger(AnimatorHash.TriggerTranslate);
            Boss.BossAnimator.ResetTrigger(AnimatorHash.TriggerBox);
            CurrentEntity.RpcSetIsHide(false, this);
            if (NetworkServer.active)
            {
                Boss.CurrentEntity.IsInvincible = false;
            }

            base.StopSkill();
        }

        [ClientRpc]
        private void RpcStopSkill(bool isFailure)
        {
            StopSkillAsync(isFailure).Forget();
        }

        /// <summary>
        /// Unlike StopSkill, this waits for both disposals, in order, before calling
        /// base.StopSkill.
        /// </summary>
        private async UniTaskVoid StopSkillAsync(bool isFailure)
        {
            await _bossDiceController.DisposeAsync(isFailure);
            await _bossDiceHudController.DisposeAsync();
            CurrentEntity.RpcSetIsHide(false, this);
            if (NetworkServer.active)
            {
                Boss.CurrentEntity.IsInvincible = false;
            }

            base.StopSkill();
        }

        #endregion
    }
}
