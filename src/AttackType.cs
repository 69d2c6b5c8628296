/// <summary>
/// Attack kinds with no explicit values, so Single is 0, Area 1 and SelfDestruct 2.
/// </summary>
public enum AttackType
{
    Single,
    Area,
    SelfDestruct
}
