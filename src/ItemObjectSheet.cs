/*
 * A ScriptableObject asset that holds one item's definition: names and description, type strings,
 * display sprite and transform, price and weight, breakability with health and effects, heal
 * amount and duration, a set of ItemStatCalculate stat fields, and strings named after item
 * events. It has no behavior of its own; other code reads these public fields.
 */
using UnityEngine;

public class ItemObjectSheet : ScriptableObject
{
    public string itemName;
    public string englishName;
    public string itemDescription;
    public string itemObjectKey;
    /// <summary>
    /// The type fields are plain strings, so nothing here checks their values.
    /// </summary>
    public string itemType;
    public string weaponType;
    public bool isSellable;
    public float cardCoolTime;

    public Sprite displaySprite;
    public Item itemPrefab;
    /// <summary>
    /// These display values are stored as given; this class applies none of them.
    /// </summary>
    public Vector2 displayPos;
    public Vector2 displayScale;
    public float displayRotation;
    public int price;
    public float itemWeight;

    public bool isBreakable; //부셔지는 오브젝트인가
    public GameObject itemHitEffect; //피격 시 이펙트
    public Color itemHitEffectColor;
    public GameObject itemBreakEffect; //파괴 시 이펙트
    public Color itemBreakEffectColor;
    public float itemHealth; //최대 내구도
    public float itemHealAmount; //회복량
    public float itemApplyTime; //효과가 적용되는 시간

    public ItemStatCalculate attackDamage;
    public ItemStatCalculate attackSpeed;
    /// <summary>
    /// dPS is a standalone float and is not derived from attackDamage or attackSpeed here.
    /// </summary>
    public float dPS;

    public ItemStatCalculate attackArcScale;
    public ItemStatCalculate attackArcAngle;
    public ItemStatCalculate attackRange; // 공격 범위
    public ItemStatCalculate health;
    public ItemStatCalculate criticalChance;
    public ItemStatCalculate criticalDamage;
    public ItemStatCalculate moveSpeed;
    public ItemStatCalculate lifeSteal; // 생명력 흡수
    public ItemStatCalculate knockBackPower;
    public ItemStatCalculate knockBackTime;
    public ItemStatCalculate knockBackResistance;
    public ItemStatCalculate cameraShake;
    public ItemStatCalculate weaponHardness;

    /// <summary>
    /// These strings are named after break, pick, hold, attack, drop and fall events; this asset
    /// only stores them.
    /// </summary>
    public string _onBreak;
    public string _onPick;
    public string _onHolding;
    public string _onAttack;
    public string _onDrop;
    public string _onFall;
}
