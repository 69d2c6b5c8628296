namespace Data
{
    public enum SkillCondition
    {
        /// <summary>
        /// None is 0, so an unset condition reads as None. The values are implicit, so append new
        /// conditions at the end.
        /// </summary>
        None,
        //몬스터 체력 감소
        LowHp,
        //타겟이랑 가까울 때
        TargetClose,
        //타겟이랑 멀때
        NonTargetClose,
        //타겟 체력 미만시 조건달성
        TargetLowHp,

        NotLowHp,

        AllPlayerDead,
        //쿨다운이 끝나고 누군가 다시 스킬 사용 명령을 할 때
        UsedSkill,

        /// <summary>
        /// Triggered is last, so new conditions can be added after it without renumbering.
        /// </summary>
        Triggered
    }
}
