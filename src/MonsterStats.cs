/*
 * Editor-created asset holding a monster's base numbers: target and attack types, health, damage,
 * speeds, ranges, armor, and its experience, resource and reward-box drops with rank and chance.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Create MonsterStats", fileName = "MonsterStats", order = 0)]
public class MonsterStats : ScriptableObject
{
    public EntityType targetType;
    public string monsterName;
    
    public AttackType attackType;
    
    public DamageType damageType;

    public int health;   

    public int damage;

    public float attackSpeed;

    public float speed;

    public float attackRange;

    public float randomAttackRange;
    
    public int dropExp;

    public int dropResource ;
    public Items.RankType dropBoxRank;
    public float dropBoxChance;
    
    public float armor;
}
