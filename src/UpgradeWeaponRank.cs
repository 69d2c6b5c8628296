/*
 * A badge identified only by its Badge_UpgradeWeaponRank upgrade id.
 */
using UnityEngine;

public class UpgradeWeaponRank : Badge
{
    protected override string UpgradeId => "Badge_UpgradeWeaponRank";
}
