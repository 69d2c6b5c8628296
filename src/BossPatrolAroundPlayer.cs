/// <summary>
/// Adds nothing of its own and moves exactly as BossMove does.
/// </summary>
public class BossPatrolAroundPlayer : BossMove
{
}
