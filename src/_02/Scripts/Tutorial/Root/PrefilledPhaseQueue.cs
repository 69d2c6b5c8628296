/*
 * Phase queue that starts itself once the local player exists, then runs its serialized list of
 * phases in order. On the server it also logs a tutorial-start statistic.
 */
using Mirror;
using UnityEngine;

namespace _02.Scripts.Tutorial.Root
{
    public class PrefilledPhaseQueue : PhaseQueue
    {
        /// <summary>
        /// Defaults to an empty array, so an unset list runs an empty queue instead of passing
        /// null.
        /// </summary>
        [SerializeField] private Phase[] phases = System.Array.Empty<Phase>();
        private async void Start()
        {
            await PlayerManager.WaitForLocalPlayerAsync();
            OnStartPhase();
        }

        protected override void OnStartPhase()
        {
            if (NetworkServer.active)
            {
                var player = PlayerManager.Local;
                
                StatisticCollector.Collect("tutorialStart", new
                {
                    playerId = player != null ? player.PlayerId : -1
                });
            }
            
            RunPhaseQueue(phases);
        }

        protected override void OnEndPhase()
        {

        }
    }
}
