/// <summary>
/// Boss skill contract: start an attack and report its duration.
/// </summary>
public interface ISkrrBossSkill
{
    void OnAttackStart();

    float GetAttackDuration();
}
