/*
 * Drives a boss jump attack that lands on a chosen target point. Skill triggers the jump
 * animation, stores the position of the last entity returned by GetCloseTargets in _targetPosition
 * and turns the boss toward it. SetSkillLength starts WaitOnAttack without awaiting it, and
 * WaitOnAttack reads that stored target. On the server, WaitOnAttack shows a warning circle, waits
 * for the jump start and moves the boss onto the target. It then applies the hit, effect and
 * camera shake through ClientRpc calls and ends the skill. Every wait uses
 * SkillCancellationTokenSource, so cancelling it stops the sequence.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_BoxerJump : BossSkillHolder
{
    [SerializeField] private GameObject _groundedEffect;
    [SerializeField] private float _floorAngle = 45;
    [SerializeField] private int _jumpStartFrame;
    
    private static readonly int JumpHash = Animator.StringToHash("Jump");
    
    /// <summary>
    /// With the default 45 degrees this is about 0.707. It goes to the warning circle and the hit
    /// test together with the radius SkillScale / 2.
    /// </summary>
    private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
    private Vector2 _targetPosition;
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(length, attackTime, speedMultiplier).Forget();
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    private async UniTask WaitOnAttack(float length, float attackTime, float speedMultiplier)
    {
        if(NetworkServer.active == false) return;
        
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, _targetPosition, _targetPosition,
            attackTime, SkillScale / 2, true, YRatio);
        
        // Example: 12 frames at speedMultiplier 2 gives 0.01666… × 12 / 2 = 0.1 seconds before the
        // boss leaves the ground.
        float jumpStartTime = 0.01666666666666666666666666666667f * _jumpStartFrame / speedMultiplier;
        
        await UniTask.WaitForSeconds(jumpStartTime, cancellationToken:SkillCancellationTokenSource.Token);
        
        RpcPlayJumpSound();
        // The move takes the rest of attackTime, so the landing hit comes attackTime seconds after
        // the sequence starts.
        float moveTime = attackTime - jumpStartTime;
        BossMove.MoveToTarget(_targetPosition, moveTime);
        await UniTask.WaitForSeconds(moveTime, cancellationToken:SkillCancellationTokenSource.Token);
        
        RpcAttackInRangePosition(SkillScale / 2, _targetPosition, YRatio, true);
        RpcSpawnEffect(_targetPosition);
        RpcShakeCamera();
        
        await UniTask.WaitForSeconds(length - attackTime, cancellationToken:SkillCancellationTokenSource.Token);
        OnAttackEnd();
    }

    [ClientRpc]
    protected void RpcShakeCamera()
    {
        ShakeCamera.Instance.GoShake(2f, 0.5f);
    }
    
    [ClientRpc]
    private void RpcSpawnEffect(Vector2 position)
    {
        EffectManager.Instance.CreateEffect(_groundedEffect, position);
        
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_Land,
            AudioType = AudioType.SFX,
            Volume = 1f,
            MinDistance = 8,
            MaxDistance = 16,
            Position = position,
            IsRandomPitch = false
        });
    }

    [ClientRpc]
    private void RpcPlayJumpSound()
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_Jump,
            AudioType = AudioType.SFX,
            Volume = 1f,
            MinDistance = 8,
            MaxDistance = 16,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = false
        });
    }

    private Vector2 GetFarthestTargetPosition()
    {
        Entity[] entities = EntityManager.Instance.GetCloseTargets(CurrentEntity, Data.SkillAttackableType);
        
        // With no targets, the jump aims at Vector2.zero.
        if(entities.Length == 0)
        {
            return Vector2.zero;
        }
        
        Entity farthest = entities[entities.Length - 1];
        return farthest.transform.position;
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(JumpHash);
        _targetPosition = GetFarthestTargetPosition();
        BossWatch.SetWatchDir(_targetPosition - (Vector2)CurrentEntity.Center.position, 0.0f);
        return UniTask.CompletedTask;
    }
}
