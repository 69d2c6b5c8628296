/*
 * Returns a pooled VisualEffect object to PoolManager once its effect has run its course.
 * OnSpawned starts a wait that first sees a system awake and then sees none awake, and then
 * releases the object. A new spawn cancels any wait still pending. The static Create overloads
 * fetch from the pool, and the VisualEffect overloads attach a VFXObject when the pooled object
 * lacks one.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.VFX;

public class VFXObject : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private VisualEffect _visualEffect;
    private CancellationTokenSource _cancellationTokenSource;
    
    private void Awake()
    {
        _visualEffect = GetComponent<VisualEffect>();
    }
    
    public void OnSpawned()
    {
        // Cancelling the previous token stops an older wait from releasing the object during its
        // new use.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
        
        ReleaseWhenFinished(_cancellationTokenSource.Token).Forget();
    }
    
    private void OnDestroy()
    {
        _cancellationTokenSource?.Cancel();
    }
    
    private void Release()
    {
        // The pool check turns a second release into a no-op.
        if (PoolManager.IsPooled<VFXObject>(this)) return;
        
        _cancellationTokenSource?.Cancel();
        PoolManager.Release<VFXObject>(this);
    }
    
    /// <summary>
    /// Waiting first for a system to wake stops an effect that has not started yet from counting as
    /// finished, since the second wait alone would pass at once.
    /// </summary>
    private async UniTaskVoid ReleaseWhenFinished(CancellationToken token)
    {
        // 즉, 파티클이 생성되어 활성화 될 때까진 기다립니다.
        await UniTask.WaitUntil(_visualEffect.HasAnySystemAwake, cancellationToken: token);
        
        // 모든 파티클 시스템이 소멸될 때까지 기다립니다.
        await UniTask.WaitWhile(_visualEffect.HasAnySystemAwake, cancellationToken: token);
        
        Release();
    }
    
    public void OnDespawned() { }
    
    public static VFXObject Create(VFXObject prefab, Transform parent = null)
    {
        return PoolManager.Get<VFXObject>(prefab, parent);
    }
    
    public static VFXObject Create(VFXObject prefab, Vector3 position, Quaternion rotation, Transform parent = null)
    {
        return PoolManager.Get<VFXObject>(prefab, position, rotation, parent);
    }
    
    public static VFXObject Create(VisualEffect prefab, Transform parent = null)
    {
        VisualEffect visualEffect = PoolManager.Get<VisualEffect>(prefab, parent);
        
        if (visualEffect.TryGetComponent<VFXObject>(out var vfxObject))
        {
            return vfxObject;
        }
        else
        {
            // AddComponent gives a plain VisualEffect prefab the same release behaviour that the
            // other overloads get from their prefab.
            return visualEffect.gameObject.AddComponent<VFXObject>();
        }
    }
    
    public static VFXObject Create(VisualEffect prefab, Vector3 position, Quaternion rotation, Transform parent = null)
    {
        VisualEffect visualEffect = PoolManager.Get<VisualEffect>(prefab, position, rotation, parent);
        
        if (visualEffect.TryGetComponent<VFXObject>(out var vfxObject))
        {
            return vfxObject;
        }
        else
        {
            return visualEffect.gameObject.AddComponent<VFXObject>();
        }
    }
}
