/*
 * Clears the attached trail renderer on awake, enable and disable, and again after the next one or
 * two player-loop yields. This drops any trail points recorded before or just after the object
 * becomes active.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using R3;
using UnityEngine;

[RequireComponent(typeof(TrailRenderer))]
public class PooledResetTrail : MonoBehaviour
{
    private TrailRenderer _trailRenderer;

    // 각 오브젝트별 로그 카운터 저장
    private Dictionary<string, int> _logCount = new Dictionary<string, int>();

    private void Awake()
    {
        _trailRenderer = GetComponent<TrailRenderer>();

        _trailRenderer.Clear();
        InternalAsync().Forget();
    }

    private void OnEnable()
    {
        _trailRenderer.Clear();
        InternalOnEnableAsync().Forget();
    }
    public void OnDisable()
    {
        _trailRenderer.Clear();
    }

    private async UniTask InternalAsync()
    {
        await UniTask.Yield(destroyCancellationToken);
        _trailRenderer.Clear();
    }

    private async UniTask InternalOnEnableAsync()
    {
        await UniTask.Yield(destroyCancellationToken);
        // Clears after each of the next two yields, so points added in those first frames after
        // enabling are discarded too.
        _trailRenderer.Clear();

        await UniTask.Yield(destroyCancellationToken);
        _trailRenderer.Clear();
    }
}
