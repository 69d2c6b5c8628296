/*
 * Caches the integer ids Unity's Animator.StringToHash gives for animator parameter and state
 * names. Callers can pass these ids to Animator calls instead of strings, so no string is hashed
 * on each call. Every field is computed once, when the class is first touched. A hash matches an
 * animator entry only if the source string is exactly the same, including case, so renaming an
 * entry in an animator controller means changing the string here too.
 */
using UnityEngine;

public static class AnimatorHash
{
    /// <summary>
    /// The strings cannot be changed at runtime. A field whose string matches no parameter or state
    /// still gives a valid int, but it refers to nothing in the controller.
    /// </summary>
    public static readonly int AttackSpeed = Animator.StringToHash("AttackSpeed");
    public static readonly int ClapInTrigger = Animator.StringToHash("ClapInTrigger");
    /// <summary>
    /// Each *Name field hashes the bare string without the "Trigger" suffix. It is therefore a
    /// different id from its *Trigger partner, and swapping the two looks up a different entry.
    /// </summary>
    public static readonly int ClapInName = Animator.StringToHash("ClapIn");
    public static readonly int ClapOutTrigger = Animator.StringToHash("ClapOutTrigger");
    public static readonly int ClapOutName = Animator.StringToHash("ClapOut");
    public static readonly int FistInTrigger = Animator.StringToHash("FistInTrigger");
    public static readonly int FistInName = Animator.StringToHash("FistIn");
    public static readonly int FistOutTrigger = Animator.StringToHash("FistOutTrigger");
    public static readonly int FistOutName = Animator.StringToHash("FistOut");
    public static readonly int TriggerTranslate = Animator.StringToHash("TriggerTranslate");
    public static readonly int Rotation = Animator.StringToHash("Rotation");
    /// <summary>
    /// Hashing is case sensitive, so "isMove" here and "Move" further down are two separate ids.
    /// </summary>
    public static readonly int isMove = Animator.StringToHash("isMove");

    public static readonly int TriggerBox = Animator.StringToHash("TriggerBox");
    public static readonly int IsGroggy = Animator.StringToHash("IsGroggy");
    public static readonly int Little = Animator.StringToHash("Little");
    public static readonly int Big = Animator.StringToHash("Big");
    public static readonly int Box = Animator.StringToHash("Box");
    /// <summary>
    /// "Groggy", "IsGroggy" and "TriggerIsGroggy" are three distinct strings and so three distinct
    /// ids. The same holds for the "Attack", "IsAttacking" and "TriggerAttack" family.
    /// </summary>
    public static readonly int Groggy = Animator.StringToHash("Groggy");
    public static readonly int Move = Animator.StringToHash("Move");
    public static readonly int Idle = Animator.StringToHash("Idle");
    public static readonly int LittleIdle = Animator.StringToHash("LittleIdle");
    public static readonly int Attack = Animator.StringToHash("Attack");
    public static readonly int IsAttacking = Animator.StringToHash("IsAttacking");
    public static readonly int IsUltimateAttacking = Animator.StringToHash("IsUltimateAttacking");
    public static readonly int Show = Animator.StringToHash("Show");
    public static readonly int Hide = Animator.StringToHash("Hide");
    public static readonly int Hover = Animator.StringToHash("Hover");
    public static readonly int Select = Animator.StringToHash("Select");
    public static readonly int TriggerAttack = Animator.StringToHash("TriggerAttack");
    public static readonly int IsDangerous = Animator.StringToHash("IsDangerous");
    public static readonly int ShotBalls = Animator.StringToHash("ShotBalls");
    public static readonly int IsPopped = Animator.StringToHash("IsPopped");
    public static readonly int Break = Animator.StringToHash("Break");
    public static readonly int IsUnitAttacking = Animator.StringToHash("IsUnitAttacking");
    public static readonly int UnitAttack = Animator.StringToHash("UnitAttack");
    public static readonly int Active = Animator.StringToHash("Active");
    public static readonly int TriggerShot = Animator.StringToHash("TriggerShot");
    public static readonly int TriggerRollSnow = Animator.StringToHash("TriggerRollSnow");
    public static readonly int TriggerWallBounce = Animator.StringToHash("TriggerWallBounce");
    public static readonly int Sprite = Animator.StringToHash("Sprite");
    public static readonly int IsHovered = Animator.StringToHash("IsHovered");
    public static readonly int IsRolling = Animator.StringToHash("IsRolling");
    public static readonly int IsHovering = Animator.StringToHash("IsHovering");
    public static readonly int CallIronBalls = Animator.StringToHash("CallIronBalls");
    public static readonly int TriggerIsGroggy = Animator.StringToHash("TriggerIsGroggy");
    public static readonly int Shake = Animator.StringToHash("Shake");
    public static readonly int Evolution = Animator.StringToHash("Evolution");
}
