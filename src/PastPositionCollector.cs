/*
 * Records a pooled object's position every 0.1 seconds into a rolling window of the last 30
 * samples and estimates its velocity from them. Spawning starts the sampling loop, and despawning
 * or destroying cancels it. Despawning also clears the samples.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class PastPositionCollector : MonoBehaviour, IPoolable
{
    private const int MaxPastPositions = 30;

    private List<Vector2> _pastPositions = new List<Vector2>();
    private CancellationTokenSource _pastPositionCts;

    private Rigidbody2D _rigidbody2D;
    
    private void Awake()
    {
        _rigidbody2D = GetComponent<Rigidbody2D>();
    }

    public void OnDespawned()
    {
        _pastPositionCts?.Cancel();
        _pastPositionCts?.Dispose();
        _pastPositionCts = null;
        _pastPositions.Clear();
    }

    private void OnDestroy()
    {
        _pastPositionCts?.Cancel();
        _pastPositionCts?.Dispose();
        _pastPositionCts = null;
    }

    public void OnSpawned()
    {
        PastPositionAsync().Forget();
    }

    private async UniTask PastPositionAsync()
    {
        // The local copy lets the finally block dispose this loop's source and clear the field
        // only when no newer loop has replaced it.
        var cts = _pastPositionCts = new CancellationTokenSource();

        try
        {
            while (_pastPositionCts is { IsCancellationRequested: false })
            {
                if (this == null || transform == null)
                {
                    break;
                }

                // The Vector3 position is stored as a Vector2, dropping z.
                _pastPositions.Add(transform.position);
                if (_pastPositions.Count > MaxPastPositions)
                {
                    // Dropping the oldest entry keeps at most 30 samples.
                    _pastPositions.RemoveAt(0);
                }

                await UniTask.WaitForSeconds(0.1f, cancellationToken: _pastPositionCts.Token);
            }
        }
        catch (OperationCanceledException)
        {
            // swallow, cleanup
        }
        finally
        {
            cts.Dispose();
            if (_pastPositionCts == cts)
            {
                _pastPositionCts = null;
            }
        }
    }

    public Vector2 GetFuture()
    {
        if (this == null || _rigidbody2D == null)
        {
            return Vector2.zero;
        }
        
        if (_pastPositions.Count <= 1)
        {
            // With fewer than two samples there is no step to average, so the rigidbody's current
            // velocity is returned.
            return _rigidbody2D.linearVelocity;
        }
        var velocity = Vector2.zero;
        for (var i = 0; i < _pastPositions.Count - 1; i++)
        {
            velocity += _pastPositions[i + 1] - _pastPositions[i];
        }

        velocity /= _pastPositions.Count - 1;
        
        // Each step spans 0.1 seconds, so the average step is multiplied by 10 to get units per
        // second. For example, steps of (0.2, 0) return (2, 0).
        return velocity * 10;
    }
}
