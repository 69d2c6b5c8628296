namespace Data.Traits
{
	/// <summary>
	/// 특성 태그
	/// </summary>
	[System.Flags]
	public enum TraitTag : long
	{
		/// <summary>
		/// Backed by long so that tags can use bits 32 and above. Bit 0 is unused.
		/// </summary>
		None = 0,
		Critical = 1L << 1,
		Fire = 1L << 2,
		BlackHole = 1L << 3,
		Armor = 1L << 4,
		Buff = 1L << 5,
		Dark = 1L << 6,
		Eat = 1L << 7,
		Explosion = 1L << 8,
		AttackSpeed = 1L << 9,
		Fist = 1L << 10,
		Growth = 1L << 11,
		Heal = 1L << 12,
		Kick = 1L << 13,
		Lightning = 1L << 14,
		Lucifer = 1L << 15,
		Luck = 1L << 16,
		Melee = 1L << 17,
		Ore = 1L << 18,
		Poison = 1L << 19,
		Ranged = 1L << 20,
		Roll = 1L << 21,
		Summon = 1L << 22,
		Tanker = 1L << 23,
		Tomb = 1L << 24,
		Vision = 1L << 25,
		Speed = 1L << 26,
		Holy = 1L << 27,
		Reviver = 1L << 28,
		Potion = 1L << 29,
		Bomb = 1L << 30,
		/// <summary>
		/// 1L &lt;&lt; 31 is a long shift, so this value is positive and is not sign-extended.
		/// It sets only bit 31.
		/// </summary>
		Groggy = 1L << 31,
		/// <summary>
		/// Bits from 32 upward exist only because the enum is long, so storing a tag in an int
		/// drops them.
		/// </summary>
		LetsGo = 1L << 32,
		Choco = 1L << 33,
	}
}
