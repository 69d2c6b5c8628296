namespace Data.Stigma
{
	/// <summary>
	/// 낙인 종류
	/// </summary>
	public enum StigmaType
	{
		/// <summary>
		/// Angel is 0 and is the default.
		/// </summary>
		Angel,
		Devil
	}
}
