/*
 * Polls every frame while running and ends once the entity manager's enemy list is empty and the
 * local player is alive, so clearing the enemies while dead doesn't complete it.
 */
using _02.Scripts.UI;

namespace _02.Scripts.Tutorial
{
    public class KillAllMonstersPhase : StringPhase
    {
        protected override void OnStartPhase()
        {
        }

        private void Update()
        {
            if (!IsRunning)
            {
                return;
            }

            if (EntityManager.Instance.ObservableEnemies.Count == 0 && !LocalPlayer.Player.IsDead)
            {
                EndPhase();
            }
        }

        protected override void OnEndPhase()
        {
        }
    }
}
