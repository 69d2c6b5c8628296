using UnityEngine;

namespace Attacks
{
    /// <summary>
    /// 수평 방향 몬스터 공격. 우기괴에 사용됩니다.
    /// </summary>
    public class HorizontalMonsterAttack : MonsterArcAttack
    {
        public override void Execute(Vector2 direction)
        {
            FlipByAgent.WatchAttackDirection(direction);
            // The attack is snapped to pure left or right, based on the way the sprite faces after
            // turning toward the requested direction.
            direction = new Vector2(FlipByAgent.IsWatchingLeft ? -1 : 1, 0);
            base.Execute(direction);
        }
    }
}
