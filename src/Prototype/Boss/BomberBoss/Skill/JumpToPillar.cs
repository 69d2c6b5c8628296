using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace Prototype.Boss.BomberBoss.Skill
{
    /// <summary>
    /// 파괴 가능한 필러에 도착하는 스킬
    /// 행동 조건에서 발동, 몸 부딪히면 플레이어에게 대미지
    /// </summary>
    public class JumpToPillar : BossSkill<BomberBoss>
    {
        public override bool IsAttackable => false;

        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            // Ends at once when no breakable pillar is left, since there is no position to pick.
            if (Boss.Map.DestructiblePillarCount == 0)
            {
                StopSkill();
                return;
            }

            Vector2Int targetPosition = Boss.Map.GetRandomDestructiblePillarPosition();
            await Boss.MoveToMapPosition(targetPosition);

            // The skill ends when the boss arrives; it deals no damage itself.
            StopSkill();
        }
    }
}
