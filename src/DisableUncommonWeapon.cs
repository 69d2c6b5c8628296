/*
 * Adds no behaviour to the base badge beyond its data id.
 */
using UnityEngine;

public class DisableUncommonWeapon : Badge
{
    protected override string UpgradeId => "Badge_DisableUncommonWeapon";
}
