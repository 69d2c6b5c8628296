/*
 * Runs a list of child phases one after another and ends itself after the last one finishes.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;

namespace _02.Scripts.Tutorial.Root
{
    public abstract class PhaseQueue : Phase
    {
        private readonly Queue<Phase> _phaseQueue = new Queue<Phase>();

        protected void RunPhaseQueue(params Phase[] phases)
        {
            foreach (var phase in phases)
            {
                _phaseQueue.Enqueue(phase);
            }
            // New phases are added after any that are still queued. If no phases are passed and
            // the queue is empty, this phase ends at once.
            RunNextPhaseAsync().Forget();
        }

        private async UniTaskVoid RunNextPhaseAsync()
        {
            if (_phaseQueue.Count == 0)
            {
                EndPhase();
                return;
            }
            var phase = _phaseQueue.Dequeue();
            phase.StartPhase();
            await phase.WaitForEndAsync();
            // The next phase starts only after WaitForEndAsync returns for the current one, so
            // within one run the phases don't overlap.
            RunNextPhaseAsync().Forget();
        }
    }
}
