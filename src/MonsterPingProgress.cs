/*
 * Fills a sprite material's _Progress from 0 toward 1 over the parent Ping's DestroyTime, starting
 * each time the object is spawned, and each frame feeds _Rotation the negated z rotation so the
 * shader can cancel the object's own turn.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;

public class MonsterPingProgress : MonoBehaviour, IPoolable
{
    private Ping _ping;
    private Material _material;

    private static readonly int ProgressHash = Shader.PropertyToID("_Progress");
    private static readonly int RotationHash = Shader.PropertyToID("_Rotation");

    private void Awake()
    {
        _ping = GetComponentInParent<Ping>();
        _material = GetComponent<SpriteRenderer>().material;
    }

    public void OnSpawned()
    {
        Progress().Forget();
    }

    private async UniTask Progress()
    {
        // DestroyTime is read only after the Ping reports it is initialized.
        await UniTask.WaitUntil(() => _ping.IsInitialized);

        float time = 0;
        float duration = _ping.DestroyTime;
        while (time < duration)
        {
            _material.SetFloat(RotationHash, -transform.eulerAngles.z);
            time += Time.deltaTime;
            // Time is not clamped, so the last value can pass 1: with duration 2 and a frame
            // ending at 2.03, progress is 1.015.
            _material.SetFloat(ProgressHash, time / duration);

            // The loop stops when this object is destroyed.
            await UniTask.Yield(destroyCancellationToken);
        }
    }

    public void OnDespawned()
    {
    }
}
