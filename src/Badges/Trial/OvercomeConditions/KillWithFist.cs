
/*
 * Counts kills by a player whose current weapon is the bare hand, for a badge trial met once the
 * count reaches the first parameter; the client-kill handler is added in the constructor and
 * removed in Dispose.
 */
namespace Badges.Trial.OvercomeConditions;

public class KillWithFist : OvercomeConditionBase<int>
{
    float TargetCount => Params[0];

    public KillWithFist(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
    {
        LivingEntityManager.OnClientKill += OnPlayerKillWithFist;
    }

    void OnPlayerKillWithFist(AttackEvent e, int survivorCount)
    {
        if (e.attacker is Player player)
        {
            // With no current weapon the id comes out null, which never matches, so the kill is
            // not counted.
            if (player.WeaponHandler.CurrentWeapon?.Data.Id == "Item_Hand")
            {
                MissionState++;
            }
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        
        LivingEntityManager.OnClientKill -= OnPlayerKillWithFist;
    }
    protected override bool MissionObjective(int state)
    {
        return state >= TargetCount;
    }

    protected override void OnMissionProgressUpdated(int state)
    {
        MissionProgress.Value = state / TargetCount;
    }
}
