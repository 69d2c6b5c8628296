using System;

/// <summary>
/// Bit zero is unused, and Ranged starts at two, so Ranged equals two, not one.
/// </summary>
[Flags]
public enum DamageType
{
    None = 0,
    Ranged = 1 << 1,            // 원거리 데미지
    NormalPoison = 1 << 2,      // 일반 독 데미지 (공통)
    Meteor = 1 << 3,            // 메테오 데미지
    NormalFlame = 1 << 4,       // 일반 불 데미지 (공통)
    Explosion = 1 << 5,         // 폭발 데미지
    Trait = 1 << 6,             // 특성 데미지
    Kick = 1 << 7,              // 킥 데미지
    Melee = 1 << 8,             // 근거리 데미지
    IgnoreKnockBack = 1 << 9,   // 넉백 무시 데미지
    Execution = 1 << 10,        // 처형 데미지
    NormalLightning = 1 << 11,  // 일반 번개 데미지 (공통)
    BackBreak = 1 << 12,        // 백 브레이크 데미지

    ItemThrow = 1 << 13,        // 아이템 투척 데미지
    FriendAttack = 1 << 14,     // 아군 공격 데미지
    BlueFlame = 1 << 15,        // 파란 불 데미지 (보유 구조물에서 사용 가능)
    BlueLightning = 1 << 16,    // 파란 번개 데미지 (보유 구조물에서 사용 가능)
    Shared = 1 << 17,           // 셰어드 데미지
    Starvation = 1 << 18,       // 아사 데미지
    Toxic = 1 << 19,            // 톡식 데미지 (플레이어 타켓 여부에 관계없이 무조건 Toxic 상태이상 스택 증가)

    // 통합 트리거 타입
    Poison = NormalPoison | Toxic,
    Burn = NormalFlame | BlueFlame,
    Lightning = NormalLightning | BlueLightning,

    // 미드폴임 무시 하는 타입
    IgnoreArmor = 1 << 20,

    // 구르기 무시하는 타입
    IgnoreRolling = 1 << 21,

    //무적 무시하는 타입
    IgnoreInvincible = 1 << 22,
    Debuff = 1 << 23,
    Boss = 1 << 24,
    God = 1 << 25,
    Area = 1 << 26,
    /// <summary>
    /// All sets every bit, so it overlaps every group and source.
    /// </summary>
    All = ~0,
}
