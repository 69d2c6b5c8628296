namespace Data
{
	public enum SpawnerType
	{ 
		/// <summary>
		/// None is 0 and is the default for an unset spawner.
		/// </summary>
		None,
		//힐몹 스폰
		Heal,
		//근거리 스폰
		Melee,
		//원거리 스폰
		Ranged,
		// Plain item spawner: spawned by its own amount, not by a typed ratio
		Item,
	}
}
