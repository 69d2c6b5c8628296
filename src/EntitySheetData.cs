using UnityEngine;

/// <summary>
/// Raw sheet row for an entity; type-like columns are kept as strings, unlike EntityStat, which
/// uses enums.
/// </summary>
public class EntitySheetData : ScriptableObject
{
    public string entityName;
    public string englishName;

    public string entityDescription;
    public string entityKeyID;

    public string entityType;
    public string entityTriggerEvent;
    public bool isEntityHittable;
    public string entityTeam;

    public string attackEntityType;
    public string attackType;
    public string entityMoveType;
    public string entityTargetingType;

    public float attackDamage;              // AttackDamage
    public float attackSpeed;               // AttackSpeed
    /// <summary>
    /// Unlike EntityStat, this row also carries an arc angle.
    /// </summary>
    public float attackArcScale;            // 공격 호 비율
    public float attackArcAngle;            // 공격 호 각도
    public float kitingStat;
    public float attackRange;               // AttackRange
    public float floatN;                    // 공격 범위 n
    public float floatM;                    // 공격 범위 m
    public float detectRange;               // 추격 범위

    // 일반공격 전용 투사체
    public string projectileObject;         // 사용할 원거리 투사체
    public float projectileSpeed;           // 원거리 공격에 사용되는 투사체의 속도
    /// <summary>
    /// Strength of the camera shake when this entity attacks.
    /// </summary>
    public float cameraShake;                // 공격 시 화면 흔들림 정도

    public float health;                    // Health
    public float criticalChance;            // CriticalChance
    public float criticalDamage;            // CriticalDamage
    public float moveSpeed;                 // MoveSpeed

    public float lifeSteal;
    public float knockBackPower;
    public float knockBackTime;
    public float knockBackResistance;
    public float weaponHardness;
    /// <summary>
    /// Stored as a float, with no unit given in this row.
    /// </summary>
    public float aheadValue;

    /// <summary>
    /// Ore drop count, scatter range and chance values taken from the sheet.
    /// </summary>
    public int oreDropAmount;
    public float oreDropRange;
    public float oreDropChance;

    /// <summary>
    /// Experience given to the attacker is a min and max pair.
    /// </summary>
    public int minAttackerExp;
    public int maxAttackerExp;

    public int minDropExp;
    public int maxDropExp;
    /// <summary>
    /// Stored as an int, whereas oreDropChance is a float.
    /// </summary>
    public int resourceDropChance;

    public int minResourceCount;
    public int maxResourceCount;

    /// <summary>
    /// Revive count and revive time values taken from the sheet.
    /// </summary>
    public int entityReviveCount;
    public float entityReviveTime;

    public bool isEntityChatNPC;
    public string entityDialog;
}
