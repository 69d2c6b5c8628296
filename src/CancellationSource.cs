/*
 * Lazily creates a cancellation token source, linked to an outer token when one is given, and
 * builds a new one after each Cancel.
 */
using System;
using System.Threading;
using UnityEngine;

public class CancellationSource
{
    public CancellationTokenSource Source => _cancellationTokenSource ??= GetCancellationTokenSource();

    private readonly CancellationToken? _linkedCancellationToken;
    private CancellationTokenSource _cancellationTokenSource;

    public CancellationToken Token => Source.Token;

    public CancellationSource()
    {
    }

    public CancellationSource(CancellationToken? linkedCancellationToken)
    {
        _linkedCancellationToken = linkedCancellationToken;
    }

    public CancellationSource(MonoBehaviour monoBehaviour)
    {
        _linkedCancellationToken = monoBehaviour.destroyCancellationToken;
    }

    private CancellationTokenSource GetCancellationTokenSource()
    {
        // When the outer token is already cancelled, this throws instead of creating a source, so
        // reading Source or Token, or calling Cancel, throws once the owner is gone.
        if (_linkedCancellationToken?.IsCancellationRequested == true)
            throw new OperationCanceledException();

        return _linkedCancellationToken.HasValue
            ? CancellationTokenSource.CreateLinkedTokenSource(_linkedCancellationToken.Value)
            : new CancellationTokenSource();
    }

    public void Cancel()
    {
        Source?.Cancel();
        Source?.Dispose();
        // Clearing the field makes the next Source read build a fresh source, so one instance can
        // be cancelled and reused many times.
        _cancellationTokenSource = null;
    }
}
