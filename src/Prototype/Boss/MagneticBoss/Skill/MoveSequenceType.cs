namespace Prototype.Boss.MagneticBoss.Skill
{
    /// <summary>
    /// The order in which the controlled iron balls set off toward their targets.
    /// </summary>
    public enum MoveSequenceType
    {
        FromFirst,
        FromLast,
        FromOutsideIn,
        FromInsideOut,
        Random
    }
}
