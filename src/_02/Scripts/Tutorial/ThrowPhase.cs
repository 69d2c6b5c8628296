/*
 * Counts items collected by the target ore collector toward the repeat target. On start it first
 * counts the amount the collector already holds, then counts each new collection until the phase
 * ends.
 */
using System;
using ZLinq;

namespace _02.Scripts.Tutorial
{
    public class ThrowPhase : RepeatPhase
    {
        [UnityEngine.SerializeField]
        public ItemDetector.OreCollector target;

        protected override void OnStartPhase()
        {
            if (!target)
            {
                throw new NullReferenceException("target is null.");
            }
            target.OnItemCollect += OnCollect;
            // Increments one at a time, so each step goes through the RepeatPhase check. For
            // example, with 2 already held and a target of 3, one more throw remains.
            foreach (var _ in ZLinq.ValueEnumerable.Range(0, target.GetAmount()))
            {
                CurrentRepeat.Value++;
            }
        }

        private void OnCollect(Item item)
        {
            CurrentRepeat.Value++;
        }

        protected override void OnEndPhase()
        {
            if (!target)
            {
                return;
            }
            target.OnItemCollect -= OnCollect;
        }
    }
}
