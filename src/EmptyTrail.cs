/*
 * Draws a pooled line from a start transform to a point just below a moving target and fades it
 * out. A spawn hides the line and makes a new cancellation source; callers then set the start, the
 * point count, the target and finally the sorting order, which draws once and shows the line.
 * LateUpdate redraws each frame while a target exists, and finishing the fade or the target going
 * inactive returns the object to the pool.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class EmptyTrail : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private static readonly int Color = Shader.PropertyToID("_Color");

    private LineRenderer _lineRenderer;
    private CancellationTokenSource _cancellationTokenSource;
    private Transform _target;
    private Transform _startTarget;

    protected LineRenderer LineRenderer => _lineRenderer ??= GetComponent<LineRenderer>();

    private void LateUpdate()
    {
        if (!_target)
        {
            return;
        }

        if (!_target.gameObject.activeInHierarchy)
            Release();

        // Points are spaced evenly from start to end: with 5 points they sit at 0, 0.25, 0.5, 0.75
        // and 1. positionCount must be at least 1; with exactly 1 the end point overwrites the
        // start.
        Vector3[] positions = new Vector3[LineRenderer.positionCount];

        positions[0] = _startTarget.position;
        positions[^1] = _target.position - _target.up * 0.1f;

        for (int i = 1; i < (LineRenderer.positionCount - 1); i++)
        {
            positions[i] = Vector3.Lerp(_startTarget.position, _target.position - _target.up * 0.1f, (float)i / (LineRenderer.positionCount - 1));
        }

        LineRenderer.SetPositions(positions);
    }

    public void SetStartPos(Transform pos)
    {
        _startTarget = pos;
    }

    public Transform GetStartPos()
    {
        return _startTarget;
    }

    public void SetPositionCount(int positionCount)
    {
        LineRenderer.positionCount = positionCount;
        LineRenderer.material.SetColor(Color, new Color(1, 1, 1, 1));
    }

    public void SetTarget(Transform target)
    {
        // Adds one point to whatever SetPositionCount set, so the order of these two calls
        // matters.
        LineRenderer.positionCount++;
        _target = target;
    }

    public void SetSortingOrder(int order)
    {
        LineRenderer.sortingOrder = order;
        LateUpdate();
        LineRenderer.enabled = true;
    }

    private void OnDestroy()
    {
        _cancellationTokenSource?.Cancel();
    }

    public void Release()
    {
        // Skips an object already back in the pool, so a second Release does nothing.
        if (PoolManager.IsPooled<EmptyTrail>(this)) return;

        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = null;
        PoolManager.Release(this);
    }

    public void SetDuration(float duration)
    {
        ReduceAlphaOverTime(duration).Forget();
    }

    private async UniTaskVoid ReduceAlphaOverTime(float duration)
    {
        var material = LineRenderer.material;
        var originAlpha = material.GetColor(Color).a;

        while (material.GetColor(Color).a > 0 && _target.gameObject.activeInHierarchy)
        {
            // Each frame removes originAlpha * deltaTime / duration, so alpha 1 with duration 0.5
            // reaches zero in about 0.5 seconds; a cancelled token ends the method by exception
            // before Release is reached.
            material.SetColor(Color, new Color(1, 1, 1, material.GetColor(Color).a - originAlpha * (Time.deltaTime / duration)));
            if (_cancellationTokenSource != null)
                await UniTask.Yield(_cancellationTokenSource.Token);
        }

        if (LineRenderer == null)
        {
            return;
        }

        Release();
    }

    public void OnSpawned()
    {
        LineRenderer.enabled = false;
        // A fresh source is needed each spawn because despawn cancels the previous one.
        _cancellationTokenSource = new CancellationTokenSource();
    }

    public void OnDespawned()
    {
        _cancellationTokenSource?.Cancel();
        LineRenderer.enabled = false;
    }
}
