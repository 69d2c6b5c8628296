/*
 * Counts throws of a carried player, item id Item_Player, by any listed player, toward a badge
 * trial met once the count reaches the first parameter. Handlers are attached to each player's
 * item holder at construction and removed in Dispose.
 */
namespace Badges.Trial.OvercomeConditions;

public class ThrowTeam : OvercomeConditionBase<int>
{
    float TargetCount => Params[0];

    public ThrowTeam(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
    {
        foreach (var playerObjectController in PlayerManager.Players)
        {
            playerObjectController.Player.ItemHolder.OnThrowEvent += OnPlayerThrow;
        }
    }

    void OnPlayerThrow(object sender, ThrowItemEventArgs e)
    {
        // Throws of any other item leave the count unchanged.
        if (e.Item.Data.Id == "Item_Player")
        {
            MissionState++;
        }
    }

    public override void Dispose()
    {
        base.Dispose();
        
        foreach (var playerObjectController in PlayerManager.Players)
        {
            playerObjectController.Player.ItemHolder.OnThrowEvent -= OnPlayerThrow;
        }
    }
    
    protected override bool MissionObjective(int state) => state >= TargetCount;

    protected override void OnMissionProgressUpdated(int state) => MissionProgress.Value = state / TargetCount;
}
