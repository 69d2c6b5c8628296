namespace Data.Waves
{
	/// <summary>
	/// 웨이브 종류
	/// </summary>
	public enum WaveType
	{
		/// <summary>
		/// Normal is 0 and is the default wave type.
		/// </summary>
		Normal,
		Boss,
		EliteBoss,
		Event,
	}
}
