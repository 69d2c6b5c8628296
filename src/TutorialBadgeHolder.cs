/*
 * A scene-lifetime badge holder for the tutorial. It registers only the two tutorial box badges
 * and returns Badge_TutorialMeleeBox_1 and Badge_TutorialRangedBox_1 as the next badges every
 * time.
 */
using Badges;
using R3;

[SingletonLifeTime(LifeTime.Scene)]
public class TutorialBadgeHolder : BadgeHolder
{
    protected override void InitializeBadges()
    {
        // Upgrades
        RegisterBadge<TutorialMeleeBox>();
        RegisterBadge<TutorialRangedBox>();
    }

    public override BadgeInfo[] GetNextBadges()
    {
        return new[]
        {
            BadgeInfo.From(GetBadge("Badge_TutorialMeleeBox_1")),
            BadgeInfo.From(GetBadge("Badge_TutorialRangedBox_1"))
        };
    }
}
