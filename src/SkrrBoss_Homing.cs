/*
 * On the server, StartHomingAttackAsync runs a timed loop that fires one missile from the shot
 * point at the current target each interval, and ForceStopHomingAttack cancels it. Starting again
 * first stops any running loop, and the loop's token is linked to the object's destroy token.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

/// <summary>
/// The Skrr boss variant whose moving skills also fire homing missiles at its target, one every
/// interval for the length of the attack.
/// </summary>
public class SkrrBoss_Homing : SkrrBoss
{
    [SerializeField] private Transform _homingShotTransform;
    [SerializeField] private float _homingMissileTime = 1f;
    private CancellationTokenSource _homingCancellationTokenSource;

    public void StartHomingAttackAsync(float duration, float interval)
    {
        if (!NetworkServer.active) return;
        // Cancels a loop still running, so two loops never fire at once.
        ForceStopHomingAttack();
        _homingCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        HomingAttackAsync(duration, interval, _homingCancellationTokenSource.Token).Forget();
    }

    public void ForceStopHomingAttack()
    {
        _homingCancellationTokenSource?.Cancel();
        _homingCancellationTokenSource?.Dispose();
        _homingCancellationTokenSource = null;
    }

    private async UniTask HomingAttackAsync(float duration, float interval, CancellationToken token)
    {
        float endTime = Time.time + duration;
        // With duration 3 and interval 1 it shoots at about 0, 1 and 2 seconds, then the time
        // check ends it.
        while (Time.time < endTime && !token.IsCancellationRequested)
        {
            // TargetEntity is null while the target is dead or gone, so that tick fires nothing
            // but still waits.
            var target = SearchTarget.TargetEntity;
            if (target != null)
            {
                Vector2 start = _homingShotTransform ? _homingShotTransform.position : CurrentEntity.CenterPos;
                Vector2 end = target.transform.position;
                NetworkSingleton<BulletManager>.Instance.CreateBullet(start, end, BulletType.SkrrHomingMissileBullet,
                    Vector2.Distance(start, end), _homingMissileTime, GetAttackEvent((end - start).normalized).Build());
            }
            // A cancel ends the wait without throwing, and the loop condition then sees the
            // cancelled token and exits.
            await UniTask.WaitForSeconds(interval, cancellationToken: token).SuppressCancellationThrow();
        }
    }
}
