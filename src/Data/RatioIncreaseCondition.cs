namespace Data
{
    /// <summary>
    /// 보석 향상 조건
    /// </summary>
    [System.Flags]
    public enum RatioIncreaseCondition
    {
        /// <summary>
        /// Although marked Flags, these values are sequential (3 = 1 | 2, and so on), so treat them
        /// as single choices, not combinations.
        /// </summary>
        None = 0,

        // 매 날 마다 증가
        EveryDayPass = 1,

        // 정해진 날 마다 증가
        DayPass = 2,

        // 이벤트 많이 남음
        EventLeft = 3,

        // 토글 기준 최대 보유수
        MaxCount = 4,
        // 현재 슬롯 기준 최대 엔티티 데이터 수
        MaxEntityCount = 5,

        // 정해진 날이 지났으면
        DayPassed = 6,
        /// <summary>
        /// A separate value stands for the combined case instead of OR-ing DayPassed with
        /// EveryDayPass.
        /// </summary>
        DayPassedAndEveryDayPass = 7,

        // 토글 가질 때마다 증가 & 토글 기준 최대 보유수
        MaxCountAndEveryDayPass = 8
    }
}
