/*
 * Moves the boss toward the world center if it is outside the bounds, then fires a fan of pooled
 * bubbles after a warning delay. Skill walks the boss in and sets the Bubble animation trigger.
 * Once SetSkillLength runs with the attack time, WaitOnAttack takes the fan's center from
 * Direction. It shows one square warning per bubble, waits attackTime on the skill's token, then
 * spawns the bubbles along the same angles. OnAttackEnd stops the skill.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_EaterBubble : BossSkillHolder 
{
    [SerializeField] private EaterBubble _bubblePrefab;
    [SerializeField] private Transform _shotTransform;
    [SerializeField] private float _arcAngle = 30f;
    [SerializeField] private int _bubbleCount = 3;
    
    private static readonly int BubbleHash = Animator.StringToHash("Bubble");

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        // Each frame nudges the boss 3.5 × deltaTime units toward WorldBound.Center with a
        // zero-length tween. This repeats until it is within the bound using margin 4, or until
        // cancellation, so the bubbles start from inside the arena.
        while (!WorldBound.IsIn(BossBase.transform.position, 4) && !cancellationToken.IsCancellationRequested)
        {
            BossAnimator.SetBool(BossMove.IsMove, true);
            Vector2 dirToCenter = (WorldBound.Center - (Vector2)BossBase.transform.position).normalized;
            BossMove.MoveToTarget(BossBase.transform.position + (Vector3)dirToCenter * (3.5f * Time.deltaTime), 0, DG.Tweening.Ease.Linear);
            await UniTask.Yield(cancellationToken);
        }
        
        BossAnimator.SetBool(BossMove.IsMove, false);
        BossAnimator.SetTrigger(BubbleHash);
    }
    
    private void SpawnWarningRange(Vector3 targetPosition, float duration)
    {
        WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Square, BossBase.transform.position, targetPosition, duration, _bubblePrefab.DetectionRange);
        NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);
    }
    
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }
    
    private async UniTask WaitOnAttack(float attackTime)
    {
        if (SkillCancellationTokenSource == null)
        {
            return;
        }
        
        // The fan is centered on Direction and spans _arcAngle. With Direction at 0°, an arc of 30
        // and 3 bubbles, startAngle is -15 and the step is 15, giving -15°, 0° and 15°. With one
        // bubble the step is 0, so it goes at startAngle, half the arc off Direction. With zero
        // bubbles nothing is warned or spawned.
        float directionAngle = Mathf.Atan2(Direction.y, Direction.x) * Mathf.Rad2Deg;
        float startAngle = directionAngle - _arcAngle / 2f;
        
        for (int i = 0; i < _bubbleCount; i++)
        {
            float angleStep = _bubbleCount > 1 ? _arcAngle / (_bubbleCount - 1) : 0;
            float currentAngle = startAngle + (angleStep * i);
            
            Vector2 shotDirection = new Vector2(
                Mathf.Cos(currentAngle * Mathf.Deg2Rad),
                Mathf.Sin(currentAngle * Mathf.Deg2Rad)
            ).normalized;
            
            // Each warning runs from the boss toward a point 5 units along the shot direction and
            // lasts exactly attackTime.
            SpawnWarningRange(_shotTransform.position + (Vector3)shotDirection * 5f, attackTime);
        }
        
        // Uses the skill's own token, so cancelling the skill stops the wait and no bubbles spawn.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        
        for (int i = 0; i < _bubbleCount; i++)
        {
            float angleStep = _bubbleCount > 1 ? _arcAngle / (_bubbleCount - 1) : 0;
            float currentAngle = startAngle + (angleStep * i);
            
            Vector2 shotDirection = new Vector2(
                Mathf.Cos(currentAngle * Mathf.Deg2Rad),
                Mathf.Sin(currentAngle * Mathf.Deg2Rad)
            ).normalized;
            
            // Recomputes the same angles as the warning loop, so each bubble flies along the lane
            // that was warned.
            NetworkPoolManager.Get(_bubblePrefab, _shotTransform.position).Init(shotDirection, (EaterBoss)BossBase);
        }
    }
    
    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }
}
