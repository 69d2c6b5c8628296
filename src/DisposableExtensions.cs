/*
 * Ties a disposable's lifetime to a CancellationToken, so that canceling the token disposes the
 * object. Each registration goes through a small holder object drawn from a per-type static pool.
 * Holders return to that pool once their dispose has run.
 */
using System;
using System.Threading;
using UnityEngine;

public static class DisposableExtensions
{
    public static void AddTo<T>(this T disposable, CancellationToken cancellationToken)
        where T : IDisposable
    {
        // Skip registration entirely if the token can never be canceled — e.g.
        // DespawnOwnerToken / network-owner PersistentToken singletons accumulate a
        // callback per disposable in an ever-growing list that never fires or empties.
        if (!cancellationToken.CanBeCanceled)
            return;

        PooledDisposableRegistration<T>.Register(disposable, cancellationToken);
    }

    /// <summary>
    /// A separate pool and callback exist for each closed type T, because both are static members
    /// of this generic class.
    /// </summary>
    sealed class PooledDisposableRegistration<T> where T : IDisposable
    {
        static readonly System.Collections.Generic.Stack<PooledDisposableRegistration<T>> Pool = new();
        /// <summary>
        /// Because the lambda is static and receives the holder as its state argument, no closure
        /// is allocated for each registration.
        /// </summary>
        static readonly Action<object> DisposeAction = static state =>
        {
            if (state is PooledDisposableRegistration<T> registration)
                registration.DisposeInternal();
        };

        T _disposable;
        bool _disposed;

        public static void Register(T disposable, CancellationToken cancellationToken)
        {
            if (!Pool.TryPop(out var registration))
                registration = new PooledDisposableRegistration<T>();

            registration._disposable = disposable;
            registration._disposed = false;
            // If the token is already canceled, Register runs the callback at once, so the
            // disposable is disposed before AddTo returns.
            cancellationToken.Register(DisposeAction, registration);
        }

        void DisposeInternal()
        {
            // Guards against a second run, so the holder is never pushed onto the pool twice by
            // one cancellation.
            if (_disposed)
                return;

            _disposed = true;
            _disposable?.Dispose();
            // Clearing the reference keeps a pooled holder from holding the disposed object alive.
            _disposable = default(T);
            Pool.Push(this);
        }
    }
}
