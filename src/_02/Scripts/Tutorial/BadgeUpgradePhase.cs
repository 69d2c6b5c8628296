/*
 * Finishes as soon as the BadgeHolder singleton reports that any badge was applied; which badge it
 * was isn't checked. The listener is added on start and removed on end.
 */
namespace _02.Scripts.Tutorial
{
    public class BadgeUpgradePhase : StringPhase
    {
        protected override void OnStartPhase()
        {
            NetworkSingleton<BadgeHolder>.Instance.OnBadgeApplied.AddListener(OnBadgeApplied);
        }

        private void OnBadgeApplied(Badge badge)
        {
            EndPhase();
        }

        protected override void OnEndPhase()
        {
            NetworkSingleton<BadgeHolder>.Instance.OnBadgeApplied.RemoveListener(OnBadgeApplied);
        }
    }
}
