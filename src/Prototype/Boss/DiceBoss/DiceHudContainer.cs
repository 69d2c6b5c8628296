/*
 * Holds the ordered dice whose HUDs are parented here and lays them out in a centred row. Each
 * frame it tints a time-limit gauge from TimeLimitGaugeFillAmount, which other code writes and
 * OnEnable resets to full. AddDice and ClearAsync bracket a HUD's stay here: AddDice reparents it,
 * and ClearAsync animates it away and returns it to the pool.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;
using UnityEngine.UI;

namespace Prototype.Boss.DiceBoss
{
    public class DiceHudContainer : MonoBehaviour
    {
        public List<EntityDice> Dices { get; } = new();

        public float TimeLimitGaugeFillAmount { get; set; } = 1f;

        [SerializeField]
        private Image timeLimitGaugeImage;

        [SerializeField]
        private Gradient healthGradient;

        [SerializeField]
        private float spacing;

        private void OnEnable()
        {
            TimeLimitGaugeFillAmount = 1;
        }

        private void Update()
        {
            timeLimitGaugeImage.fillAmount = TimeLimitGaugeFillAmount;
            // The gradient is sampled in reverse: a full gauge reads position 0, and a
            // quarter-full gauge (0.25) reads 0.75.
            timeLimitGaugeImage.color = healthGradient.Evaluate(1 - TimeLimitGaugeFillAmount);
        }

        public async UniTask ClearAsync()
        {
            var despawnTasks = new List<UniTask>();
            for (var i = 0; i < Dices.Count; i++)
            {
                var dice = Dices[i];
                var index = i; // 클로저 캡처용
                var task = UniTask.Create(async () =>
                {
                    // Departures are staggered 0.08 s per position, so the die at index 2 starts
                    // after 0.16 s; the list is cleared only once every despawn has finished.
                    await UniTask.WaitForSeconds(index * 0.08f);
                    await dice.PlayDespawnAnimation();
                    PoolManager.Release(dice.DiceHud.gameObject);
                });

                despawnTasks.Add(task);
            }

            await UniTask.WhenAll(despawnTasks);
            Dices.Clear();
        }

        public void RemoveDice(EntityDice dice)
        {
            Dices.Remove(dice);
        }

        public void AddDice(EntityDice dice)
        {
            dice.DiceHud.transform.SetParent(transform, false);
            Dices.Add(dice);
        }

        public Vector3[] CalculateTargetPositions()
        {
            var positions = new Vector3[Dices.Count];
            if (Dices.Count == 0) return positions;

            var itemSize = 100f; // 기본 크기
            if (Dices[0].DiceHud.TryGetComponent(out RectTransform firstDiceRect))
            {
                // Widths of 1 or less are treated as not yet laid out, and the size stays at 100.
                if (firstDiceRect.rect.width > 1f) // 렌더링 된 경우
                {
                    itemSize = firstDiceRect.rect.width;
                }
            }

            // Centres the row on x = 0: three 100-wide items with spacing 20 span 340, so startX
            // is -170 + 50 = -120 and the positions are -120, 0 and 120.
            var startX = -(itemSize * Dices.Count + spacing * (Dices.Count - 1)) / 2f + itemSize / 2f;

            for (var i = 0; i < Dices.Count; i++)
            {
                var xPos = startX + i * (itemSize + spacing);
                positions[i] = new Vector3(xPos, 0, 0);
            }

            return positions;
        }

        public void SetLayoutEnabled(bool enabled)
        {
            var layoutGroup = GetComponent<LayoutGroup>();
            if (layoutGroup != null)
            {
                layoutGroup.enabled = enabled;
            }
        }

        public void UpdateLayout()
        {
        }
    }
}
