using UnityEngine;

/// <summary>
/// Typed runtime stats for an entity: enums replace the sheet's strings and the projectile is a
/// prefab reference.
/// </summary>
public class EntityStat : ScriptableObject
{
    public string entityName;
    public string entityEnglishName;

    public string entityDescription;
    public string entityKeyID;

    public EntityType entityType;
    public string entityTriggerEvent;
    public bool isEntityHittable;
    public string entityTeam;

    public EntityType attackEntityType;
    public AttackType attackType;
    public MoveType entityMoveType;
    public string entityTargetingType;

    public float attackDamage;              // AttackDamage
    public float attackSpeed;               // AttackSpeed
    public float attackArcScale;            // 공격 호 범위
    public float attackRange;               // AttackRange
    public float floatN;                    // 공격 범위 n
    public float floatM;                    // 공격 범위 m
    public float detectRange;               // 추격 범위

    // 일반공격 전용 투사체
    public GameObject projectileObject;      // 사용할 원거리 투사체
    public float projectileSpeed;           // 원거리 공격에 사용되는 투사체의 속도
    public float cameraShake;                // 공격 시 화면 흔들림 정도

    public float health;                    // Health
    /// <summary>
    /// Armor exists only here, not in EntitySheetData.
    /// </summary>
    public float armor;                     // 방어력
    public float criticalChance;            // CriticalChance
    public float criticalDamage;            // CriticalDamage
    public float moveSpeed;                 // MoveSpeed

    public float lifeSteal;
    public float knockBackPower;
    public float knockBackTime;
    public float knockBackResistance;
    public float weaponHardness;

    public int oreDropAmount;
    public float oreDropRange;
    public float oreDropChance;

    /// <summary>
    /// A single exp amount and range replace the sheet's min and max exp pairs.
    /// </summary>
    public int expDropAmount;
    public float expDropRange;

    public int entityReviveCount;
    public float entityReviveTime;

    public bool isEntityChatNPC;
    public string entityDialog;
}
