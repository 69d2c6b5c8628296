/*
 * The bomber boss moves onto a random destructible pillar, then spends skillDuration seconds
 * throwing bombs at free bomb cells outside a 5x5 square around that pillar. Each throw plays the
 * attack animation and waits for its trigger event to release the bomb. It then flashes a particle
 * on all clients and waits for the Idle-tagged state. The pause and the timer step both divide
 * skillDuration by the throw count, which comes from isAwakenOnlySkill or Boss.ThrowCount. With no
 * pillars left the skill stops at once.
 */
using System.Threading;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using ZLinq;

namespace Prototype.Boss.BomberBoss.Skill
{
    /// <summary>
    /// 파괴 가능한 필러에 도착하는 스킬
    /// 행동 조건에서 발동, 몸 부딪히면 플레이어에게 대미지
    /// </summary>
    public class SpawnBombOnPillar : BossSkill<BomberBoss>
    {
        [SerializeField] private StateEventProxy stateEventProxy; 
        [SerializeField] private CustomNetworkAnimator animator;
        [SerializeField] private AnimationTrigger animationTrigger;
        [SerializeField] private ParticleSystem mouthFlashParticle;
        
        [SerializeField] private float skillDuration = 4.5f;
        [SerializeField] private int shootCount = 1;

        private void Awake()
        {
        }

        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            if (Boss.Map.DestructiblePillarCount == 0)
            {
                StopSkill();
                return;
            }

            Vector2Int targetPosition = Boss.Map.GetRandomDestructiblePillarPosition();
            await Boss.MoveToMapPosition(targetPosition);

            var timer = skillDuration;
            // Candidate cells are rebuilt on every pass because bombs thrown earlier now occupy
            // some of them.
            while (timer > 0f)
            {
                // Big1x1 블록 타입의 위치들
                var bigBombCellPositions = Boss.Map.GetPositionsByCellType(BomberMap.C.BigB)
                    .Where(position =>
                    {
                        // Rejects pillar cells, cells already holding an active bomb, and cells
                        // within 2 of the target pillar on both axes; with the pillar at (5,5),
                        // (7,3) is rejected and (8,5) is kept.
                        if (Boss.Map.IsPillarAt(position)) return false;

                        // 폭탄이 설치되어 있으면 wait
                        if (BomberBomb.ActiveBomberBombs.Any(x =>
                                Boss.Map.GetMapPosition(x.transform.position) == position)) return false;

                        // 3칸 내부 체크
                        return !(Mathf.Abs(position.x - targetPosition.x) <= 2
                                 && Mathf.Abs(position.y - targetPosition.y) <= 2);
                    })
                    .ToList();

                // 1x1 블록 타입 위치들
                var bombCellPositions = Boss.Map.GetPositionsByCellType(BomberMap.C.BomP)
                    .Where(position =>
                    {
                        // Same filter as for BigB cells, applied to BomP cells.
                        if (Boss.Map.IsPillarAt(position)) return false;

                        // 폭탄이 설치되어 있으면 wait
                        if (BomberBomb.ActiveBomberBombs.Any(x =>
                                Boss.Map.GetMapPosition(x.transform.position) == position)) return false;

                        // 3칸 내부 체크
                        return !(Mathf.Abs(position.x - targetPosition.x) <= 2
                                 && Mathf.Abs(position.y - targetPosition.y) <= 2);
                    })
                    .ToList();

                var positions = bigBombCellPositions.Concat(bombCellPositions).ToList();

                // A big bomb is only possible when the chosen cell is a BigB cell, and then only
                // half the time; BomP cells always get a regular bomb.
                if (positions.Count > 0)
                {
                    // 설치할 폭탄 position
                    var targetBombPosition = positions[Random.Range(0, positions.Count)];
                    // 설치할 폭탄이 Big 폭탄이려면?
                    var isBigBomb = bigBombCellPositions.Contains(targetBombPosition)
                                    && Random.value < 0.5f;

                    BossWatch.SetWatchDir((Vector2)(targetBombPosition - Boss.CurrentMapPosition));

                    // 공격 애니메이션
                    animator.SetTrigger(AnimatorHash.TriggerAttack);
                    // The bomb leaves only when the animation's trigger event fires, so the throw
                    // lines up with the animation.
                    await animationTrigger.WaitTriggerAsync(cancellationToken: cancellationToken);

                    // 폭탄투척
                    ThrowBombAndMaybeTrigger(targetBombPosition, isBigBomb);
                    RpcPlayMouthFlashParticle();

                    // 공격 애니메이션 끝날때까지 대기
                    await stateEventProxy.WaitForStateEnterByTagAsync(
                        AnimatorHash.Idle, 
                        cancellationToken: cancellationToken);

                    int throwCount = isAwakenOnlySkill
                        ? 20 // 각성전용 스킬 폭탄던지는 횟수
                        : Boss.ThrowCount; // 일반 폭탄 던지는 횟수

                    // 시간 맞추기 용 딜레이
                    if (timer > 0f)
                    {
                        // With skillDuration 4.5 and 20 throws, each pause is (int)(4500 / 20) =
                        // 225 ms and the timer drops by 0.225 per throw, so about 20 throws drain
                        // it; time spent waiting on animations is not taken off the timer.
                        await UniTask.Delay((int)(skillDuration * 1000 / throwCount),
                            cancellationToken: cancellationToken);
                    }

                    timer -= skillDuration / throwCount;
                }
                else
                {
                    // With no free cell the loop waits a frame and spends that frame's time,
                    // polling until a cell frees up or the duration runs out.
                    await UniTask.Yield(cancellationToken);
                    timer -= Time.deltaTime;
                }
            }

            StopSkill();
        }

        [ClientRpc]
        private void RpcPlayMouthFlashParticle()
        {
            mouthFlashParticle.Play();
        }

        public override void StopSkill()
        {
            // Resetting the trigger keeps an attack trigger that was set but not yet consumed from
            // firing after the skill ends.
            base.StopSkill();

            animator.ResetTrigger(AnimatorHash.TriggerAttack);
        }

        private void ThrowBombAndMaybeTrigger(Vector2Int position, bool isBigBomb)
        {
            // Boss.ThrowBomb is virtual, so a boss subclass may throw something other than this
            // item.
            var itemData = CyvaVan.Data.Database
                .Search<Data.Items.Item>(isBigBomb ? "Item_BigBomberBomb" : "Item_BomberBomb");

            Boss.ThrowBomb(itemData, position);
        }
    }
}
