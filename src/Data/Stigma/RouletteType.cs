namespace Data.Stigma
{
	/// <summary>
	/// 돌림판 종류
	/// </summary>
	public enum RouletteType
	{
		/// <summary>
		/// The Great variants come after the base two, so Angel and Devil keep the values 0 and 1.
		/// </summary>
		Angel,
		Devil,
		
		GreatAngel,
		GreatDevil,
	}
}
