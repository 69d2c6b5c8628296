/*
 * Keeps timing records for a group of bullets and animates them. It eases their speeds toward a
 * ratio of their original speed, orbits them around a point, and destroys each with an effect once
 * its saved delay runs out. Bullets are registered with AddBullet. When run on the server,
 * SetBulletSpeeds and RotateBullets first copy the record list to clients and then send an RPC, so
 * each client plays the same animation on its own copy. Those client RPCs return at once on a
 * host. SetBulletSpeeds and RotateBullets share one cancellation source, so starting either stops
 * the one in progress.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Bosses.Base;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;
using Ease = DG.Tweening.Ease;

public class SkrrBulletMoveController : NetworkBehaviour
{
    /// <summary>
    /// Effect object spawned where a bullet is removed in StartDelay.
    /// </summary>
    [SerializeField] private GameObject _bulletPrefab;
    
    /// <summary>
    /// One record per registered bullet; a destroyed bullet's record stays with a null Bullet, so
    /// positions in the list stay stable.
    /// </summary>
    private List<BulletTimeData> _bullets = new ();
    
    public void ResetBullets()
    {
        if (!NetworkServer.active)
            return;

        foreach (var bulletData in _bullets)
        {
            bulletData.Bullet?.Destroy();
        }

        // Clients are told to clear their copy as well.
        SyncClearBulletTimeDatas();
        _bullets.Clear();
    }

    public void AddBullet(Bullet bullet)
    {
        if (bullet == null)
            return;

        // When the bullet is destroyed locally, its record keeps its place but loses the
        // reference, which the loops below skip.
        bullet.OnLocalBulletDestroy += _ =>
        {
            foreach (var bulletData in _bullets)
            {
                if (bulletData.Bullet == bullet)
                {
                    bulletData.Bullet = null;
                    return;
                }
            }
        };

        // OriginSpeed is the speed at registration and is the base that speed ratios scale.
        _bullets.Add(new BulletTimeData
        {
            Bullet = bullet,
            OriginSpeed = bullet.Speed,
            StartTime = Time.time
        });
    }

    /// <summary>
    /// Stores in Delay how long each bullet has existed, e.g. added at 10 s and saved at 13 s gives
    /// 3.
    /// </summary>
    public void SaveBulletsDelay()
    {
        if (!NetworkServer.active)
            return;
        
        for (int i = 0; i < _bullets.Count; i++)
        {
            var bulletData = _bullets[i];
            bulletData.Delay = Time.time - bulletData.StartTime;
            _bullets[i] = bulletData;
        }
    }

    private CancellationTokenSource _positionDeleteCancellationTokenSource;
    /// <summary>
    /// Counts each Delay down by deltaTime times multiplier every frame, so with 2 a delay of 3 s
    /// runs out after 1.5 s; a new call cancels the previous countdown.
    /// </summary>
    public async void StartDelay(float multiplier)
    {
        _positionDeleteCancellationTokenSource?.Cancel();
        _positionDeleteCancellationTokenSource = new CancellationTokenSource();
        while (!_positionDeleteCancellationTokenSource.IsCancellationRequested && _bullets.Count > 0)
        {
            for (int i = 0; i < _bullets.Count; i++)
            {
                var bulletData = _bullets[i];
                bulletData.Delay -= Time.deltaTime * multiplier;

                // Records whose bullet is gone are removed too, and their effect falls back to the
                // world origin.
                if (bulletData.Bullet == null || bulletData.Delay <= 0)
                {
                    NetworkSingleton<EffectManager>.Instance.CreateEffect(_bulletPrefab, bulletData.Bullet?.transform.position ?? Vector3.zero);
                    bulletData.Bullet?.Destroy();
                    _bullets.RemoveAt(i);
                    // Stepping back one index keeps the element that moved into slot i from being
                    // skipped.
                    i--;
                }
            }
            
            await UniTask.Yield(_positionDeleteCancellationTokenSource.Token);
        }
    }
    
    [ClientRpc]
    private void RpcSetBulletSpeeds(float speedRatio, float duration, int ease)
    {
        // On a host the server call already runs the animation.
        if (NetworkServer.active)
            return;

        SetBulletSpeeds(speedRatio, duration, (Ease)ease).Forget();
    }

    [ClientRpc]
    private void SyncClearBulletTimeDatas()
    {
        if (NetworkServer.active)
            return;
        
        _bullets.Clear();
    }

    public void SyncBullets()
    {
        if (NetworkServer.active)
        {
            SyncBulletTimeDatas(_bullets.ToArray());
        }
    }

    [ClientRpc]
    private void SyncBulletTimeDatas(BulletTimeData[] bulletTimeDatas)
    {
        if (NetworkServer.active)
            return;

        _bullets.Clear();
        foreach (var bulletTimeData in bulletTimeDatas)
        {
            // Records whose bullet could not be found by id on this client are dropped.
            if (bulletTimeData.Bullet == null)
                continue;
            
            _bullets.Add(bulletTimeData);
        }
    }

    private CancellationTokenSource _cancellationTokenSource;
    /// <summary>
    /// Eases every bullet from its speed at the start of the call toward OriginSpeed times
    /// speedRatio; e.g. origin 10, ratio 0.5, linear ease, halfway through gives Lerp(10, 5, 0.5) =
    /// 7.5.
    /// </summary>
    public async UniTask SetBulletSpeeds(float speedRatio, float duration, Ease ease = Ease.Linear)
    {
        if (NetworkServer.active)
        {
            SyncBulletTimeDatas(_bullets.ToArray());
            RpcSetBulletSpeeds(speedRatio, duration, (int)ease);
        }
        
        float startTime = Time.time;
        
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();

        for (int i = 0; i < _bullets.Count; i++)
        {
            var bulletData = _bullets[i];
            bulletData.Speed = bulletData.Bullet?.Speed ?? 0;
        }

        // With a duration of 0 or less the loop never runs.
        while (!_cancellationTokenSource.IsCancellationRequested && Time.time - startTime < duration)
        {
            float elapsedTime = Time.time - startTime;
            float t = DOVirtual.EasedValue(0, 1, elapsedTime / duration, ease);

            foreach (var bulletData in _bullets)
            {
                var bullet = bulletData.Bullet;
                if (bullet == null)
                    continue;

                bullet.Speed = Mathf.Lerp(bulletData.Speed, bulletData.OriginSpeed * speedRatio, t);
            }

            await UniTask.Yield(_cancellationTokenSource.Token);
        }
    }

    /// <summary>
    /// rotateSpeed is in degrees per second, e.g. 2 turns at 180 gives 720 / 180 = 4 s;
    /// RotateBullets uses the same formula.
    /// </summary>
    public float GetDuration(float rotateSpeed, float rotateCount)
    {
        // totalRotation은 360 * n
        // 따라서 duration = (360 * n) / rotateSpeed
        float totalRotation = 360f * rotateCount; // rotateCount는 n
        return totalRotation / rotateSpeed;
    }
    
    /// <summary>
    /// Orbits the bullets around centerPos for rotateCount full turns with InOutQuart easing,
    /// setting each position from its starting offset every frame rather than adding small steps.
    /// </summary>
    public async UniTask RotateBullets(Vector2 centerPos, float rotateSpeed, float rotateCount)
    {
        if (NetworkServer.active)
        {
            SyncBulletTimeDatas(_bullets.ToArray());
            RpcRotateBullets(centerPos, rotateSpeed, rotateCount);
        }
        float totalRotation = 360f * rotateCount;
        float duration = totalRotation / rotateSpeed;
        float startTime = Time.time; // 한 번만 계산하여 누적 오차 방지
        
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();
        
        // 각 총알의 초기 상대 위치를 저장 (리스트로 할당)
        var initialRelativePositions = new List<Vector2>();
        foreach (var bulletData in _bullets)
        {
            if (bulletData.Bullet != null)
            {
                Vector2 relativePos = bulletData.Bullet.transform.position - (Vector3)centerPos;
                initialRelativePositions.Add(relativePos);
            }
            else
            {
                // A zero placeholder keeps the offsets aligned by index with _bullets.
                initialRelativePositions.Add(Vector2.zero);
            }
        }
        
        while (!_cancellationTokenSource.IsCancellationRequested && Time.time - startTime < duration)
        {
            float elapsedTime = Time.time - startTime;
            float t = DOVirtual.EasedValue(0, 1, elapsedTime / duration, Ease.InOutQuart);
            float currentRotation = t * totalRotation;
            
            // 미리 저장된 위치 리스트 사용
            for (int i = 0; i < _bullets.Count && i < initialRelativePositions.Count; i++)
            {
                var bullet = _bullets[i].Bullet;
                if (bullet == null)
                    continue;
                
                // 초기 상대 위치에서 회전 적용
                Vector2 rotatedRelativePos = RotateVector2(initialRelativePositions[i], currentRotation);
                Vector2 newPosition = centerPos + rotatedRelativePos;
                
                bullet.transform.position = newPosition;
            }
            
            await UniTask.Yield(_cancellationTokenSource.Token);
        }
    }
    
    /// <summary>
    /// Rotates counterclockwise by angleDegrees, e.g. (1,0) by 90 gives (0,1).
    /// </summary>
    private Vector2 RotateVector2(Vector2 vector, float angleDegrees)
    {
        float angleRadians = angleDegrees * Mathf.Deg2Rad;
        float cos = Mathf.Cos(angleRadians);
        float sin = Mathf.Sin(angleRadians);
        
        return new Vector2(
            vector.x * cos - vector.y * sin,
            vector.x * sin + vector.y * cos
        );
    }
    
    [ClientRpc]
    private void RpcRotateBullets(Vector2 centerPos, float rotateSpeed, float rotateCount)
    {
        if (NetworkServer.active)
            return;
        
        RotateBullets(centerPos, rotateSpeed, rotateCount).Forget();
    }
}
