/// <summary>
/// 공격상태 체크용 클래스
/// </summary>
public enum AttackStatus
{
    /// <summary>
    /// Stop, Idle and Attacking are ordinals zero, one and two; inserting a member renumbers the
    /// later ones.
    /// </summary>
    Stop, Idle, Attacking, Walking, Cooldown
}
