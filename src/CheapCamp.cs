/// <summary>
/// Adds no behaviour to the base badge beyond its own data id.
/// </summary>
public class CheapCamp : Badge
{
    protected override string UpgradeId => "Badge_CheapCamp";
}
