namespace Prototype.Boss.LaserBoss
{
    /// <summary>
    /// Where the laser boss moves to before a skill: the arena centre, a corner or a side.
    /// </summary>
    public enum PositionType
    {
        Center,
        Corner,
        Side
    }
}
