using System;

/// <summary>
/// Flags is required because states combine: each member is a single bit, so values can be ORed
/// together.
/// </summary>
[Flags, Serializable]
public enum PlayerState
{
    /// <summary>
    /// None is the reset value. Having no flags set means no check here blocks an action.
    /// </summary>
    None = 0,
    /// <summary>
    /// 느린 이동 상태
    /// </summary>
    Slow = 1 << 0,
    /// <summary>
    /// 날으는 상태
    /// </summary>
    Fly = 1 << 1,
    /// <summary>
    /// 잠수 상태
    /// </summary>
    HalfSubmerged = 1 << 2,
    /// <summary>
    /// 속도 향상 상태
    /// </summary>
    Boost = 1 << 3,
    /// <summary>
    /// 먹는 중
    /// </summary>
    Eat = 1 << 4,
    /// <summary>
    /// 대쉬 상태
    /// </summary>
    Roll = 1 << 5,
    /// <summary>
    /// 공격 상태
    /// </summary>
    Attack = 1 << 6,
    /// <summary>
    /// 물건 집고 있는 상태
    /// </summary>
    HoldingItem = 1 << 7,
    /// <summary>
    /// 스매쉬 상태
    /// </summary>
    Smash = 1 << 8,
    /// <summary>
    /// 충전 상태
    /// </summary>
    Charge = 1 << 9,
    /// <summary>
    /// 물건 던지기 되기 상태
    /// </summary>
    Throw = 1 << 10,
    /// <summary>
    /// 기절 상태
    /// </summary>
    Stun = 1 << 11,
    /// <summary>
    /// 장애물에 막힘 상태
    /// </summary>
    Blocked = 1 << 12,
    /// <summary>
    /// 물고 있는 상태
    /// </summary>
    Holding = 1 << 13,
    /// <summary>
    /// 물려 있는 상태
    /// </summary>
    Holded = 1 << 14,
    /// <summary>
    /// 연출 중 상태
    /// </summary>
    Production = 1 << 15,
    /// <summary>
    /// 게임 종료 상태
    /// </summary>
    Ending = 1 << 16,
    /// <summary>
    /// 감전 상태
    /// </summary>
    Shocked = 1 << 17,
    /// <summary>
    /// The shown checks block on Reload only in CanAttack, CanSmash and CanReload.
    /// </summary>
    Reload = 1 << 18,
    /// <summary>
    /// ProtectTheKing blocks only attacking, smashing and kicking. Movement is still allowed.
    /// </summary>
    ProtectTheKing = 1 << 19,
    /// <summary>
    /// AI 상태
    /// </summary>
    AI = 1 << 20,
    /// <summary>
    /// 해파리에게 공격받는 상태
    /// </summary>
    AttackedByJellyfish = 1 << 21,
    /// <summary>
    /// 얼어있는 상태
    /// </summary>
    Frozen = 1 << 22,
    /// <summary>
    /// 먹히는 중
    /// </summary>
    Eaten = 1 << 23,
    /// <summary>
    /// 차지 초신 중
    /// </summary>
    ChargeShot = 1 << 24,
    /// <summary>
    /// 강력한 넉백 상태
    /// </summary>
    SuperKnockBack = 1 << 25,
    /// <summary>
    /// 킥 상태
    /// </summary>
    Kick = 1 << 26,
    /// <summary>
    /// 뱀 묶임
    /// </summary>
    SnakeChained = 1 << 27,
    /// <summary>
    /// 꽃춤 중
    /// </summary>
    Dance = 1 << 28,
}
