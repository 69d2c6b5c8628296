/*
 * Counts rolls by the players listed when the condition is built, for a badge trial met once the
 * count reaches the first parameter; each roll RPC adds one, and Dispose removes the handlers.
 */
namespace Badges.Trial.OvercomeConditions;

public class Roll : OvercomeConditionBase<int>
{
    float TargetCount => Params[0];

    public Roll(TrialBadge trialBadge, float[] conditionParams) : base(trialBadge, 0, conditionParams)
    {
        foreach (var playerObjectController in PlayerManager.Players)
        {
            playerObjectController.Player.PlayerRoll.OnRpcRoll += OnPlayerRoll;
        }
    }

    void OnPlayerRoll(UnityEngine.Vector3 obj) => MissionState++;

    public override void Dispose()
    {
        base.Dispose();
        
        foreach (var playerObjectController in PlayerManager.Players)
        {
            playerObjectController.Player.PlayerRoll.OnRpcRoll -= OnPlayerRoll;
        }
    }

    protected override bool MissionObjective(int state) => state >= TargetCount;

    /// <summary>
    /// An int divided by the float target gives a float, so 2 rolls against a target of 4 show 0.5.
    /// </summary>
    protected override void OnMissionProgressUpdated(int state) => MissionProgress.Value = state / TargetCount;
}
