/*
 * Counts the monsters left in the current wave, shows that count as a coloured, animated goal
 * text, and resolves once no observable enemies remain. The component stays disabled until the
 * floor is ready. OnFloorReady then sends an RPC that seeds the counters from the wave total,
 * subscribes to kill and spawn events, and enables Update. Each counted kill or spawn moves the
 * remaining count, and LitMotion animates the shown number toward it over half a second, redrawing
 * the text at each step. Disabling unsubscribes, stops both animations and clears the text.
 */
using DG.Tweening;
using LitMotion;
using Mirror;
using UI.Clock;
using UnityEngine;
using LoopType = DG.Tweening.LoopType;

namespace Floor
{
    public class UnderworldWaveResolver : BaseWaveResolver
    {
        [SerializeField] private Color goalCountColor = Color.white;
        [SerializeField] private Color monsterRemainingCountColor = Color.red;
        [SerializeField] private Color monsterClearCountColor = Color.green;

        private int _remainingMonsterCount;
        private int _displayMonsterCount;
        private int _maxMonsterCount;
        private int _beforeMonsterCount;
        private bool _isCounting;
        private MotionHandle _countMotionHandle;
        private Tween _sizeTween;

        protected override void Awake()
        {
            base.Awake();
            // Keeps Update from resolving on an empty enemy list before the floor is ready and the
            // counters are set.
            enabled = false;
        }

        public override void OnFloorReady()
        {
            base.OnFloorReady();

            RpcSetGoalText();
            enabled = true;
        }

        [ClientRpc]
        private void RpcSetGoalText()
        {
            // All counters start at the wave total, so the first animation starts from it and the
            // colour ratio uses it as the maximum.
            _remainingMonsterCount = CurrentWaveInfo.TotalManagerTypeCount;

            _maxMonsterCount = _remainingMonsterCount;
            _displayMonsterCount = _remainingMonsterCount;
            _beforeMonsterCount = _remainingMonsterCount;

            ShowGoalTextWithColor("UI_GoalKillAll", _remainingMonsterCount);

            // Removing the handlers before adding them keeps a repeated RPC from subscribing
            // twice, which would count each kill or spawn twice.
            LivingEntityManager.OnClientKill -= OnMonsterKilled;
            GlobalEvent.OnSpawnedLivingEntityEvent -= OnMonsterSpawned;

            LivingEntityManager.OnClientKill += OnMonsterKilled;
            GlobalEvent.OnSpawnedLivingEntityEvent += OnMonsterSpawned;
        }

        private void Update()
        {
            // Nothing resolves while Director is still playing.
            if (Director.state == UnityEngine.Playables.PlayState.Playing) return;
            if (MonoSingleton<EntityManager>.Instance.ObservableEnemies.Count > 0) return;

            // Resolve runs only once Director has stopped and no observable enemy is left.
            Resolve();

            // Destroying the component triggers OnDisable, which unsubscribes and clears the goal
            // text, so Update cannot resolve a second time.
            Destroy(this);
        }

        private void OnMonsterSpawned(LivingEntity entity)
        {
            // Spawns are counted only where the server is active.
            if (!NetworkServer.active) return;

            // Entities without a Summonable, and those of Manager summon type, do not change the
            // count.
            if (entity.Summonable == null) return;
            if (entity.Summonable.SummonType == SummonType.Manager) return;

            _remainingMonsterCount++;
            OnMonsterCountChanged(_remainingMonsterCount);
        }

        private void OnMonsterKilled(AttackEvent attackEvent, int _)
        {
            // Each kill of a Monster-team target lowers the count with no lower bound; counts at
            // or below zero clear the text.
            if (attackEvent.target == null || attackEvent.target.Team != TeamType.Monster) return;

            _remainingMonsterCount--;
            OnMonsterCountChanged(_remainingMonsterCount);
        }

        private void OnDisable()
        {
            LivingEntityManager.OnClientKill -= OnMonsterKilled;
            GlobalEvent.OnSpawnedLivingEntityEvent -= OnMonsterSpawned;

            // Stopping the animations keeps their callbacks from writing to the goal text after
            // the component is disabled.
            if (_countMotionHandle.IsActive()) _countMotionHandle.Cancel();
            if (_sizeTween != null && _sizeTween.IsActive()) _sizeTween.Kill();

            ShowGoalTextWithColor("", 0);
        }

        private void OnMonsterCountChanged(int monsterCount)
        {
            // A new animation starts from the value currently shown. For example, if 9 is easing
            // toward 5 and shows 7 when another kill sets the target to 4, the new animation runs
            // from 7 to 4.
            if (_countMotionHandle.IsActive()) _countMotionHandle.Cancel();

            // The animated values are integers, so the count steps through whole numbers over 0.5
            // seconds with an OutQuad ease.
            _countMotionHandle = LMotion.Create(_displayMonsterCount, monsterCount, 0.5f)
                .WithEase(LitMotion.Ease.OutQuad)
                .WithOnComplete(() => _isCounting = false)
                .Bind(this, (value, state) =>
                {
                    state._displayMonsterCount = value;
                    state.UpdateGoalTextWithEffects(value);
                });
        }

        private void UpdateGoalTextWithEffects(int entityCount)
        {
            // A count of zero or less clears the text rather than showing a number.
            if (entityCount <= 0)
            {
                ShowGoalTextWithColor("", 0);
                return;
            }

            var entityCountText = entityCount.ToString();

            // Colour moves from the remaining colour toward the clear colour as the count falls to
            // 10. With a maximum of 30, a count of 20 gives colorRatio = 1 - 10/20 = 0.5.
            var colorRatio = 1f - (entityCount - 10f) / (_maxMonsterCount - 10);
            if (entityCount <= 10)
            {
                // At or below 10 the ratio is held at 1, so the text shows the full clear colour.
                colorRatio = 1f;
            }

            var lerpColor = Color.Lerp(monsterRemainingCountColor, monsterClearCountColor, colorRatio);

            // _beforeMonsterCount records the last value that pulsed, so a count at or below 10
            // pulses once, not on every animation frame.
            if (!_isCounting && entityCount <= 10 && _beforeMonsterCount != entityCount)
            {
                _beforeMonsterCount = entityCount;

                if (MonoSingleton<GoalUI>.Instance.GoalTarget != null)
                {
                    // A running pulse is not restarted. Each pulse scales to 2 over 0.2 seconds
                    // and yoyos back.
                    if (_sizeTween == null || !_sizeTween.IsActive())
                    {
                        _sizeTween = MonoSingleton<GoalUI>.Instance.GoalTarget.transform.DOScale(2f, 0.2f)
                            .SetLoops(2, LoopType.Yoyo)
                            .SetEase(DG.Tweening.Ease.InQuad);
                    }
                }
            }

            var colorHex = ToHex(lerpColor);
            // ToHex supplies six uppercase hex digits for the rich-text colour tag.
            var coloredText = $"<color=#{colorHex}>{entityCountText}</color>";

            MonoSingleton<GoalUI>.Instance.ShowGoalText("UI_GoalKillAll", coloredText);
        }

        private void ShowGoalTextWithColor(string text, int count)
        {
            // Nothing is drawn when no GoalUI instance exists.
            if (!MonoSingleton<GoalUI>.IsExist) return;

            if (count > 0)
            {
                var colorHex = ToHex(goalCountColor);
                var coloredCount = $"<color=#{colorHex}>{count}</color>";
                MonoSingleton<GoalUI>.Instance.ShowGoalText(text, coloredCount);
            }
            else
            {
                // A count of zero or less is shown as a plain, uncoloured "0".
                MonoSingleton<GoalUI>.Instance.ShowGoalText(text, "0");
            }
        }

        private static string ToHex(Color color)
        {
            // Each channel is scaled from 0–1 to 0–255 and truncated, so (1, 0, 0) gives FF0000.
            return $"{(int)(color.r * 255):X2}{(int)(color.g * 255):X2}{(int)(color.b * 255):X2}";
        }
    }
}
