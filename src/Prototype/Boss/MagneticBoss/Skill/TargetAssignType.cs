namespace Prototype.Boss.MagneticBoss.Skill
{
    /// <summary>
    /// How the iron balls are paired with the target positions: in order, or the first ball with the
    /// last position.
    /// </summary>
    public enum TargetAssignType
    {
        Forward,
        Reverse
    }
}
