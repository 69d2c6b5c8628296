/// <summary>
/// Adds no behaviour to the base badge beyond its data id.
/// </summary>
public class DisableCommonWeapon : Badge
{
    protected override string UpgradeId => "Badge_DisableCommonWeapon";
}
