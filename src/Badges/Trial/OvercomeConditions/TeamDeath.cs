/*
 * Counts the deaths of every listed player for a badge trial, with each client death event adding
 * one to the state and refreshing progress; the trial is met once the count reaches the first
 * parameter, cut to a whole number.
 */
using ZLinq;

namespace Badges.Trial.OvercomeConditions;

public class TeamDeath : OvercomeConditionBase<int>
{
    int TeamDeathCount => (int)Params[0];

    public TeamDeath(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
    {
        foreach (var player in PlayerManager.Players.Select(x => x.Player))
        {
            player.OnClientDeadEvent += OnPlayerDead;
        }
    }

    public override void Dispose()
    {
        foreach (var player in PlayerManager.Players.Select(x => x.Player))
        {
            player.OnClientDeadEvent -= OnPlayerDead;
        }

        base.Dispose();
    }

    void OnPlayerDead(AttackEvent attackEvent)
    {
        MissionState++;
        // The cast keeps float division: 2 deaths of 4 give 0.5, where integer division would give
        // 0.
        MissionProgress.Value = (float)MissionState / TeamDeathCount;
    }

    protected override bool MissionObjective(int state)
    {
        if (state < 0)
            return false;
        
        return state >= TeamDeathCount;
    }

    protected override void OnMissionProgressUpdated(int state)
    {
        if (state < 0)
        {
            MissionProgress.Value = 0;
            return;
        }
        
        MissionProgress.Value = (float)state / TeamDeathCount;
    }
}
