/*
 * Sheet data row for a weapon, found by its Id key, holding target count, damage, speed, critical,
 * knockback and magazine stats.
 */
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class RankWeaponStat : ISearchable, ISheetData
{
    [PrimaryKey] public string Id;
    public int AttackableTargetCount;
    public StatCalculate AttackDamage;

    public StatCalculate AttackSpeed;

    public StatCalculate CriticalChance;

    public StatCalculate KnockbackPower;

    public int MagazineSize;
}
