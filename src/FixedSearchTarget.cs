/// <summary>
/// Keeps returning the held target while it is a living, non-dead entity; any other case falls
/// through to the base search with the same arguments.
/// </summary>
public class FixedSearchTarget : SearchTarget
{
    public override Entity Search(EntityType entityType, bool setTarget = true, TargetType targetType = TargetType.CloseTarget, bool ignoreLastSearchTime = false)
    {
        if (InternalTargetEntity != null)
        {
            if (InternalTargetEntity is LivingEntity { IsDead: false })
                return InternalTargetEntity;
        }
        return base.Search(entityType, setTarget, targetType, ignoreLastSearchTime);
    }
}
