using R3;
using R3.Triggers;
using UnityEngine;

namespace Attacks
{
    /// <summary>
    /// The animation and the hit logic are split so that damage lands at ExecuteAttackAction, not
    /// when the animation starts.
    /// </summary>
    public interface IMonsterAttack
    {
        /// <summary>
        /// 실제 공격 타이밍에 처리(데미지,히트 체크등 실제 공격작업)
        /// </summary>
        void ExecuteAttackAction();

        /// <summary>
        /// 공격 애니 시작시점 호출 
        /// </summary>
        void StartAttackAniAction();

        /// <summary>
        /// 공격 애니 끝나는 시점 호출
        /// </summary>
        void EndAttackAniAction();

        /// <summary>
        /// Leaves the attack animation state separately from EndAttackAniAction, so an attack can
        /// be cut off before its animation ends.
        /// </summary>
        void QuitAttackAnimationState();
    }
}
