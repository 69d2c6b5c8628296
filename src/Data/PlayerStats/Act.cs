namespace Data.PlayerStats
{
    /// <summary>
    /// 플레이어의 행동
    /// </summary>
    public enum Act
    {
        /// <summary>
        /// Implicit values. Append new acts at the end to keep stored numbers.
        /// </summary>
        HealOther,
        Eat,
        Revive,
        KillByThrowing,
        Mine,
        Pay,
    }
}
