using Data;
using UnityEngine;

/// <summary>
/// 일회용 효과
/// </summary>
public enum TextType
{
		/// <summary>
		/// None is -1, so the first real entry, Critical, is 0. A default-initialised field
		/// therefore reads as Critical, not None.
		/// </summary>
		None = -1,
		Critical,
		EnemyCritical,
		Heal,
		EnemyDamaged,
		Ore,
		PlayerDamaged,
		
		/// <summary>
		/// These values have no explicit numbers. Inserting an entry shifts every later value and
		/// changes any stored integer.
		/// </summary>
		PoisonDamaged,
		BurnDamaged,
		BlueBurnDamaged,
		Shield,
		ShieldDamaged,
		LightningDamaged,
		BlueLightningDamaged,
		ToxicDamaged,
		WeaponDiff ,
		GroggyCritical ,
}

public enum TargetType
{
	//가장 가까운 타겟
	CloseTarget, 
	//체력이 가장 낮은
	LowHpTarget,
	//체력이 중간
	MiddleHpTarget,
	//체력이 가장 높은
	HighHpTarget,
	//가장 먼 타겟
	FurthestTarget,
	//랜덤
	RandomTarget
}

//소환물 타입 구분
[System.Flags]
public enum SummonType
{
	//어떤 소환으로 소환되었는지 모를때
	UnKnown = 0,
	/// <summary>
	/// Flags: All is the OR of the three sources, so a HasFlag test against All matches any known
	/// source but never UnKnown (0).
	/// </summary>
	Manager = 1 << 0,
	Monster = 1 << 1,
	Trait   = 1 << 2,
	All = Manager | Monster | Trait,
}
[System.Serializable]
public struct StageData
{
	/// <summary>
	/// Wave number this stage belongs to.
	/// </summary>
	public int stageWave;
	public GameObject stagePrefab;
	public Collider2D worldBound;
	public Collider2D cameraBound;
	public Gradient nightColor;
	public GameObject grassObject;
}

//효과 타입 구분
[System.Flags]
public enum StatusEffect
{
	/// <summary>
	/// Flags on int: 1 &lt;&lt; 31 sets the sign bit, so Critical is negative as an int.
	/// </summary>
	None = 0,
	Stun = 1 << 0,
	SpicyEffect = 1 << 1,
	Slow = 1 << 2,
	Burn = 1 << 3,
	Poison = 1 << 4,
	Blind = 1 << 5,
	Regeneration = 1 << 6,// 기력회복
	Fatigue = 1 << 7,
	StomachacheEffect = 1 << 8,
	Confuse = 1 << 9,
	Freeze = 1 << 10,
	Swiftness = 1 << 11, // 재빠름
	Haste = 1 << 12, // 신속
	Strength = 1 << 13,// 강화
	HealBan = 1 << 14,
	BioticFieldEffect = 1 << 15, // 생기장 내부 효과
	Vulnerable = 1 << 16,
	Cleanse = 1 << 17,// 정화
	AdrenalineFieldEffect = 1 << 18, // 아드레날린 필드 내부 효과
	Freezing = 1 << 19,
	Invincible = 1 << 20,
	MindControlEffect = 1 << 21,
	TraitStunEffect = 1 << 22, // 트레잇에 의해 스턴 당했을 때
	TraitStunImmunity = 1 << 23, // 트레잇 스턴 면역
	Flattened = 1 << 24, // 단테 2차형태
	Shrinked = 1 << 25, // 쪼그라듬
	PoisonStack = 1 << 26,
	BurnStack = 1 << 27,
	Giant = 1 << 28,// 크게 만들자
	Shocked = 1 << 29,//연쇄번갯불
	Lucky = 1 << 30, // 행운
	Critical = 1 << 31, // 특성 치명타
	
	// <Composite>
	Devilized = 1 << 0,
	/// <summary>
	/// Negative lists the debuffs. A HasFlag check against it is true if any one of these bits is
	/// set.
	/// </summary>
	Negative = Stun | Slow | Burn | Poison | Blind | Fatigue | Confuse | Freeze | Vulnerable | TraitStunEffect | Flattened | Shrinked | PoisonStack | BurnStack,
	/// <summary>
	/// ~0 sets all 32 bits, so All contains every member, including Critical.
	/// </summary>
	All = ~0
	// </Composite>
}

namespace Data
{
	/// <summary>
	/// 상태 효과 분류
	/// </summary>
	public enum StatusEffectType
	{
		Negative,
		Positive,
		Potion,
	}

	/// <summary>
	/// 지원하는 버프들의 종류
	/// </summary>
	/// <remarks>
	/// 비트 플래그이므로 여러개를 선택할 수도 있어요!
	/// </remarks>
	[System.Flags]
	public enum BuffType
	{
	    /// <summary>
	    /// All is ~0, so a HasFlag test against All is true for any combination of buffs.
	    /// </summary>
	    None = 0,
	    Heal = 1 << 0,
	    Stat = 1 << 1,
	    Status = 1 << 2,
	    All = ~0,
	}
	//몬스터 타입 구분
	[System.Flags]
	public enum MonsterType
	{
		None = 0,
		/// <summary>
		/// Flags: one monster may combine several types, for example Plant | Flying.
		/// </summary>
		Normal = 1 << 0,
		Plant = 1 << 1,
		Ore = 1 << 2,
		Buff = 1 << 3,
	    Flying = 1 << 4,
	    Spawner = 1 << 5,

	    All = ~0,
	}

	[System.Flags]
	public enum ItemType
	{
		None = 0,
		Player = 1 << 0,
		Weapon = 1 << 1,
		Potion = 1 << 2,
		Normal = 1 << 3,
		/// <summary>
		/// Bits 4 and 6 to 9 are unused. The values are explicit, so adding members elsewhere keeps
		/// these numbers.
		/// </summary>
		Resource = 1 << 5,
		Explosive = 1 << 10,
		Interactive = 1 << 11,
		Monster = 1 << 12,
		Box = 1 << 13,

	    All = ~0,
	}

	[System.Flags]
	public enum Rank
	{
		None = 0,
		/// <summary>
		/// The letters give the display grade of each rank.
		/// </summary>
		Common = 1 << 0, //C
		Rare = 1 << 1, //B
		Epic = 1 << 2, //A
		Legendary = 1 << 3,  //S
		Dark = 1 << 4, // 어둠 슬롯. 개별 아이템에 설정되는 랭크로는 처리하지 않도록 함
		Instant = 1 << 5, //인스턴트
		King = 1 << 6, //King
		/// <summary>
		/// Normal covers only C to S, so Dark, Instant and King fail a HasFlag(Normal) test unless
		/// one of those four bits is also set.
		/// </summary>
		Normal = Common | Rare | Epic | Legendary, // 일반 등급
	}

	[System.Flags]
	public enum ABCRank
	{
		/// <summary>
		/// None is declared last but equals 0, so default(ABCRank) is None.
		/// </summary>
		C = 1 << 0,
		B = 1 << 1,
		A = 1 << 2,
		S = 1 << 3,
		// The rank past S that exp motes still draw; higher ones are drawn as S
		O = 1 << 4,
		None = 0,
	}

	public enum SkinType
	{
		Hat,
		Face1,
		Face2,
	}
}

/// <summary>
/// Values are implicit. None is last so that adding a stat before it keeps the existing numbers, as
/// long as new stats go right above None.
/// </summary>
public enum StatType
{
	// 공격력
	AttackDamage,
	// 이동속도
	MoveSpeed,
	// 공격속도
	AttackSpeed,
	// 사정거리
	AttackRange,
	// 체력
	MaxHealth,
	//방어력
	Armor,
	// 치명타 확률
	CriticalChance,
	// 생명력 흡수
	LifeSteal,
	// 넉백 파워
	KnockbackPower,
	// 넉백 시간
	KnockbackTime,
	// 넉백 저항
	KnockbackResistance,
	//무기 경도
	WeaponHardness,
	//카메라 흔들림 배율
	ShakeCamera,
	//Luck
	Luck,
	//아무 스탯도 아님
	None
}

namespace Data
{
	// 몬스터의 일부 행동을 허영하기 위한 값들
	// ex) 플레이어를 따라가다가 힐러 몬스터를 보았다면? 공격보다 힐을 먼저하도록 행동
	// ex) 버프 몬스터를 보았다면 일단 버프부터 받을 수 있도록 이동하기
	// 해당 enum은 각각의 원하는 행동 패턴에 대해 어떤 몬스터들을 우선하여 공격&스킬할지에 대한 여부를 정한다.
	public enum TargetCondition
	{
		/// <summary>
		/// Values are explicit, so stored conditions keep their meaning when entries are reordered.
		/// </summary>
		None = 0,
		// 가까운 몬스터
		Closest = 1,
		// 멀리있는 몬스터
		Farthest = 2,
		LowestHp = 3,
		HighestHp = 4,
		//무리에 같이있는 몬스터 카운팅
		Group = 5,
		//무리에서 벗어나있는 몬스터
		Alone = 6
	}
}

public enum StatisticType
{
	/// <summary>
	/// The Description strings are localisation keys, not display text.
	/// </summary>
	[System.ComponentModel.Description("Script_StatisticType_Kill")]
	Kill,
	[System.ComponentModel.Description("Script_StatisticType_DealDamage")]
	Damage,
	[System.ComponentModel.Description("Script_StatisticType_Heal")]
	Heal,
	[System.ComponentModel.Description("Script_StatisticType_TakenDamage")]
	TakenDamage,
	[System.ComponentModel.Description("Script_StatisticType_Death")]
	[OrderBy(OrderBy.Ascending)]
	Death,
	
	
	/// <summary>
	/// Unit attaches the metre suffix for display.
	/// </summary>
	[System.ComponentModel.Description("Script_StatisticType_MoveDistance"),Unit("m")]
	MoveDistance,
	[System.ComponentModel.Description("Script_StatisticType_Resource")]
	Resource,
	[System.ComponentModel.Description("Script_StatisticType_ResourceMine")]
	Mine,
	[System.ComponentModel.Description("Script_StatisticType_Eat")]
	Eat,
	[System.ComponentModel.Description("Script_StatisticType_Revival")]
	Revival
}
[System.Flags]
public enum VisualState
{
	/// <summary>
	/// Normal is 0, so it cannot be tested with HasFlag. Compare for equality instead.
	/// </summary>
	Normal = 0,
	Lucifer = 1 << 0,
	Devil = 1 << 1,
	Chained = 1 << 2,
	SpicyWimp = 1 << 3,
	Sweat = 1 << 4,
	OilCan = 1 << 5,
	Vine = 1 << 6,
	MindControlled = 1 << 7,
	Shocked = 1 << 8,
	Freezing = 1 << 9,
	Freeze = 1 << 10,
	Cape = 1 << 11,
	Vomit = 1 << 12,
	Prayer = 1 << 13,
	AI = 1 << 14,
	Love = 1 << 15,
	SilverMedal = 1 << 16,
	GoldenMedal = 1 << 17
}

public enum SpawnType
{
	Square,
	Circle,
	Left,
	Right,
	Top,
	Bottom,
	LeftTop,
	LeftBottom,
	RightTop,
	RightBottom,
	WorldBound,
	X0Y1
}

public enum WarningType
{
	None = -1,
    Circle,
    Square,
    CircleMiddle,
    CircleLarge,
    CircleXLarge,
    CircleXXLarge,
    SquareMiddle,
    SquareLarge,
    InvisibleWarning,
    CircleWithOutLight,
	CircleYellow,
	GroundCrackWarning,
	GroundBigCrackWarning,
	CircleFreeze,
}

/// <summary>
/// Range and YRatio act as width and height for square warnings. For circle warnings Range is the
/// radius value.
/// </summary>
public struct WarningRangeData
{
	public WarningType WarningType;

	public float Duration;

	/// <summary>
	/// Square의 경우 Width
	/// </summary>
	public float Range;

	/// <summary>
	/// Square의 경우 height
	/// </summary>
	public float YRatio;
    public bool  IsFlip;
    /// <summary>
    /// Warning Alpha Ratio 동적으로 조정
    /// </summary>
    public float AlphaRatio;
    public bool ShowBorder;
	//영역그릴때 사용하는 Square 시작위치
	public Vector2 StartPosition;
	//영역그릴때 사용하는 Square 끝위치
	public Vector2 EndPosition;
}

public enum SpriteType
{
	Ore,
	Heal,
}

[System.Serializable]
public struct TraitCardSprite
{
	public Rank rank;
	public Sprite descriptionSprite;
	public Sprite backgroundSprite;
	public Sprite decorationSprite;
}

[System.Serializable]
public struct WallPusherFormation
{
    public WallPusher WallPusher;
    public Vector2 Offset;
}

/// <summary>
/// Holds two aura slots for one trait.
/// </summary>
public struct TraitAuras
{
	public TraitAura Aura;
	public TraitAura Aura2;
}

public enum UnderworldMapType
{
	Normal,
	FallProduction,
	UnderWorldFallProduction
}

public enum TutorialAction
{
	// 광산 채굴
	Mine,
	// 채굴에서 나온 광석을 화산에 넣기
	InsertOre,
	// 아이템 줍기
	Pickup,
	// 아이템 던지기
	Throw,
	// 팀 건물 업그레이드
	TeamUpgrade,
	// 강석 먹기
	Eat,
	// 특성 얻기
	GetTrait,
	// 몬스터 공격
	Attack,
	// 구르기
	Roll,
	// 특성 진화하기
	EvolveTrait
}

/// <summary>
/// Not marked Flags, although the values are bit-shaped. LocalTemp is 0 and is the default.
/// </summary>
public enum TraitPingType
{
	LocalTemp       = 0,
	LocalPermanent  = 1 << 0,
	Tab             = 1 << 1
}

public enum TraitFeedbackType
{
	Activated
}
