/*
 * Maps each stat type to an icon loaded from the Stat resource folder and to a hardcoded Korean
 * display label. Stats without an icon map to null, and a value outside the listed cases throws.
 */
using System;
using UnityEngine;

namespace _02.Scripts.Data.Weapons
{
    public static class StatTypeExtension
    {
        public static Sprite GetSprite(this StatType type) => type switch
        {
            StatType.MaxHealth => ResourceManager.Load<Sprite>("Stat/Health"),
            StatType.AttackDamage => ResourceManager.Load<Sprite>("Stat/Attack"),
            StatType.Armor => ResourceManager.Load<Sprite>("Stat/Armor"),
            StatType.CriticalChance => ResourceManager.Load<Sprite>("Stat/CriticalChance"),
            StatType.AttackSpeed => ResourceManager.Load<Sprite>("Stat/AttackSpeed"),
            StatType.MoveSpeed => ResourceManager.Load<Sprite>("Stat/MoveSpeed"),
            StatType.AttackRange => null,
            StatType.LifeSteal => ResourceManager.Load<Sprite>("Stat/LifeSteal"),
            StatType.KnockbackPower => null,
            StatType.KnockbackTime => null,
            StatType.KnockbackResistance => null,
            StatType.WeaponHardness => null,
            StatType.ShakeCamera => null,
            StatType.Luck => null,
            StatType.None => null,
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
        
        public static string GetDisplayName(this StatType type) => type switch
        {
            StatType.MaxHealth => "체력",
            StatType.AttackDamage => "공격력",
            StatType.Armor => "방어력",
            StatType.CriticalChance => "치명타 확률",
            StatType.AttackSpeed => "공격 속도",
            StatType.MoveSpeed => "이동 속도",
            StatType.AttackRange => "공격 범위",
            StatType.LifeSteal => "생명력 흡수",
            StatType.KnockbackPower => "넉백 힘",
            StatType.KnockbackTime => "넉백 시간",
            StatType.KnockbackResistance => "넉백 저항",
            StatType.WeaponHardness => "무기 단단함",
            StatType.ShakeCamera => "카메라 흔들림",
            StatType.Luck => "운",
            StatType.None => "없음",
            _ => throw new ArgumentOutOfRangeException(nameof(type), type, null)
        };
    }
}
