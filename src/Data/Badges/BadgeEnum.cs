namespace Data.Badges
{
	/// <summary>
	/// 뱃지 시험 등급
	/// </summary>
	public enum TrialRank
	{
		/// <summary> 1 </summary>
		Normal,
		/// <summary> 2 </summary>
		Hard,
		/// <summary> 3 </summary>
		Extreme
	}
	
	/// <summary>
	/// 뱃지 분류
	/// </summary>
	public enum BadgeCategory
	{
		/// <summary>
		/// 기본 스펙
		/// </summary>
		Blessing,
		/// <summary>
		/// 시련
		/// </summary>
		Trial,
		/// <summary>
		/// 일반
		/// </summary>
		Normal,
		/// <summary>
		/// 저주
		/// </summary>
		Curse,
		/// <summary>
		/// 제안 (아키오 대사 기반 특수 뱃지)
		/// </summary>
		Proposal,
		
		/// <summary>
		/// 부분 적용. 
		/// </summary>
		PartiallyApplicable,
		
		/// <summary>
		/// 튜토리얼 의 전용임에 유의
		/// </summary>
		Tutorial,

		/// <summary>
		/// 더 큰 축복
		/// </summary>
		GreatBlessing,
	}

}
