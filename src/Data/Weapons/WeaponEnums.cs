using System;

namespace Data.Weapons
{
	/// <summary>
	/// Weapon Type.
	/// </summary>
	[Flags]
	public enum WeaponType
	{ 
		/// <summary>
		/// 무
		/// </summary>
		None = 0,
		/// <summary>
		/// 본디 애니메이션 타입이 명확했던 SwordBehavior 전용. <br/>
		/// 원거리 무기 중 발사체를 사용하지 않는 무기 등은 Ranged 각인 부여 등에 대한 문제를 야기할 수 있음.
		/// </summary>
		/// <remarks>
		/// : 본디 Animation 으로 참조하던 것을 뽑아쓰기에 쉬운 Enum 으로 옮긴 값. <br/>
		/// : 근접 무기임에 유의.
		/// </remarks>
		Melee = 1 << 0,
		/// <summary>
		/// 본디 발사체 무기 클래스인 ProjectileWeapon 전용. <br/>
		/// 원거리 무기 사용 각인 등의 문제가 발생할 수 있음. <br/>
		/// Tag에 이미 동일하게 포함되어 있기에 Behavior 로서 별도로 가질 이유는 딱히 없음.
		/// </summary>
		/// <remarks>
		/// WeaponType 이 그렇기에 실제 파악을 하고 보긴 어렵겠지만 <br/>
		/// : 원거리 무기의 경우 이 태그를 동일하게 가짐에 유의. <br/>
		/// : 원거리무기에 의한 안 좋은 영향이 오지 않도록 (원거리 각인) 의 등장 등에 의문.
		/// </remarks>
		Ranged = 1 << 1,

		/// <summary>
		/// 주먹
		/// </summary>
		Fist = 1 << 2,

        /// <summary>
        /// 대형 햄머
        /// </summary>
        Smash = 1 << 3,
        /// <summary>
        /// 원거리 무기이지만 발사체가 아닐 수 있는 경우 (회수되는 투척 무기 등)
        /// </summary>
        GravityBullet = 1 << 4,
        /// <summary>
        /// 메이스
        /// </summary>
        Mace = 1 << 5,

        /// <summary>
        /// Projectile matches both fired and thrown ranged weapons under a HasFlag-any test. Note
        /// that HasFlag(Projectile) itself requires both bits.
        /// </summary>
        Projectile = Ranged | GravityBullet,

        /// <summary>
        /// ~0 contains every weapon type.
        /// </summary>
        All = ~0,
    }

    [Flags]
    public enum WeaponRank
    {
        /// <summary>
        /// The comments name the tier order, which differs from the member names (Rare is the third
        /// tier).
        /// </summary>
        None = 0,
        // 일반
        Common = 1 << 0,
        // 희귀
        Uncommon = 1 << 1,
        // 전설
        Rare = 1 << 2,
        // 영웅
        Epic = 1 << 3,
        // 신화
        Legendary = 1 << 4,
        // 성스러운
        Mystic = 1 << 5,
        // 암흑전설
        DarkLegend = 1 << 6,

        // 성스러운, 암흑전설
        NoneField = Mystic | DarkLegend,
        // 영웅 신화 성스러운 암전
        HighRank = Epic | Legendary | Mystic | DarkLegend,
    }

    /// <summary>
    /// Language keys of a rank: its colour template and its display name.
    /// </summary>
    public static class WeaponRankExtension
    {
        public static string ToColorStringId(this WeaponRank rank) => $"WeaponRank_{rank}_Color";

        public static string ToDisplayStringId(this WeaponRank rank) => $"WeaponRank_{rank}";
    }


    /// <summary>
    /// 무기의 탄약 타입
    /// 탄약은 필드 무기에만 존재합니다.
    /// </summary>
    public enum AmmoType
	{
		/// <summary>
		/// 일반 무기 소모량 소모 (수치 다를 수 있음)
		/// </summary>
		Normal,

		/// <summary>
		/// 무제한
		/// </summary>
		Infinite,

		/// <summary>
		/// Fuel: once it is spent the whole held attack stops (FlameThrower).
		/// </summary>
		Prime,
	}
}
