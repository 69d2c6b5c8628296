/// <summary>
/// Triggers the inherited warning only for entities whose data id equals one fixed identifier.
/// </summary>
public class HordeWarningUI : BossWarningUI
{
    protected override bool IsWarningCondition(LivingEntity livingEntity)
    {
        return livingEntity.Data.Id == "Entity_HordeLeader_91";
    }
}
