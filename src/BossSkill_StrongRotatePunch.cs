/*
 * Stronger punch variant that adds a charge effect and sound, plus a dash toward the target during
 * the swing. All timings are divided by 1.3, and the hits start dashTimeLeft before the scaled
 * attack time. MoveAsync then dashes along Direction by _dashDistance. The dash ends early with a
 * camera shake when the boss nears a world edge it is heading toward.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_StrongRotatePunch : BossSkill_RotatePunch
{
    [SerializeField] private float _strongPunchRange = 3f;
    [SerializeField] private float _strongPunchAngle = 60f;
    [SerializeField] private float _dashDistance = 2f;
    [SerializeField] private float _dashTime = 0.5f;
    [SerializeField] private float _particleDuration = 0.6f;
    [SerializeField] protected ChargeEffectDuration ChargeEffectDuration;

    [SerializeField] private Transform _leftEffectTransform;
    [SerializeField] private Transform _rightEffectTransform;
    
    [ClientRpc]
    protected override void SetIsStrongPunch(float angle)
    {
        BossAnimator.SetBool(IsStrongPunchHash, true);
        ChargeEffectDuration.SetDuration(_particleDuration, _particleDuration);
        Transform parent = angle < 90f ? _leftEffectTransform : _rightEffectTransform;
        // Attaches the charge effect to the side chosen by the same under-90-degrees rule as the
        // hit, resetting its local position and rotation.
        ChargeEffectDuration.transform.SetParent(parent);
        ChargeEffectDuration.transform.localPosition = Vector3.zero;
        ChargeEffectDuration.transform.localRotation = Quaternion.identity;

        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_PunchCharge,
            AudioType = AudioType.SFX,
            Volume = 1f,
            MinDistance = 8f,
            MaxDistance = 16f,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = true
        });

    }

    protected override async UniTask WaitOnAttack(float length, float attackTime, float speedMultiplier)
    {
        length /= 1.3f;
        attackTime /= 1.3f;
        
        float attackEndTime = (1f/60f) * _punchEndFrame/speedMultiplier/1.3f;

        // This part of the shortened length is taken off the wait, so the hits begin early. For
        // example, length 1.3 and attackTime 0.65 become 1 and 0.5, so the wait is 0.5 − 0.25 =
        // 0.25 s.
        float dashTimeLeft = length * 0.25f; 
        if (SkillCancellationTokenSource == null || SkillCancellationTokenSource.IsCancellationRequested)
        {
            return;
        }
       
        await UniTask.WaitForSeconds(attackTime-  dashTimeLeft,false,PlayerLoopTiming.Update,SkillCancellationTokenSource.Token);
        bool isLeft = _angle < 90f;
        RpcPlayPunchSound(isLeft);
        // The hit window is the frame-based end time minus the scaled attackTime, not minus the
        // shortened wait.
        attackEndTime -= attackTime;
        AttackTransformInRange(attackEndTime).Forget();
        // The dash lasts the rest of the shortened length after attackTime: 0.5 s in the example
        // above.
        MoveAsync(length-attackTime).Forget();
        RpcShakeCamera();
    }

    public async UniTask MoveAsync(float dashTime)
    {
        BossMove.MoveToTarget((Vector2)BossBase.transform.position + Direction * _dashDistance, dashTime,Ease.OutQuad);
        float dashStartTime = Time.time;
        RpcPlaySqueakSound();
        while (dashStartTime + dashTime > Time.time)
        {
            Vector2 closestEdgePoint = WorldBound.FindClosestEdgePoint(CurrentEntity.CenterPos);
            Vector2 directionToEdge = closestEdgePoint - (Vector2)BossBase.transform.position;
            // Stops only when the nearest edge point lies ahead in the dash direction and within 2
            // units of the centre, so a dash away from a close edge continues.
            if (Vector2.Dot(Direction, directionToEdge.normalized) > 0f &&
                Vector2.Distance(CurrentEntity.CenterPos, closestEdgePoint) < 2f)
            {
                BossMove.StopMove();
                RpcShakeCamera();
                break;
            }
            await UniTask.Yield(SkillCancellationTokenSource.Token);
        }
    }


    public override void OnAttack2()
    {
        base.OnAttack2();
    }
    
    [ClientRpc]
    private void RpcPlaySqueakSound()
    {
        SoundManager.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Rockey_Squeak,
            AudioType = AudioType.SFX,
            Volume = 1f,
            MinDistance = 8f,
            MaxDistance = 16f,
            Position = CurrentEntity.CenterPos,
            IsRandomPitch = false
        });
    }
}
