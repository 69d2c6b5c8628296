/*
 * Damages a random subset of live targets around a player at fixed intervals. RpcInitialize stores
 * damage, range, target cap and tick interval, then starts a loop. The loop waits 2 seconds and
 * then ticks every interval until OnDespawned or object destruction cancels the token made in
 * OnSpawned. Each tick queries targets in an ellipse scaled by the player's size ratio and hits up
 * to the cap. On the server it then raises OnDamageTick. OnSpawned has to run before
 * RpcInitialize, because the loop reads _cts without a null check.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using CyvaVan.Util;
using UnityEngine;
using UnityEngine.Pool;

public class LuciferRange : NetworkBehaviour, IPoolSpawn, IPoolDespawn
{
    private float _tickInterval;
    private float _damage;
    private float _range;
    private int _maxTargets;
    private Player _player;
    /// <summary>
    /// This source is linked to destroyCancellationToken, so destroying the object also stops the
    /// loop.
    /// </summary>
    private CancellationTokenSource _cts;

    public event Action OnDamageTick;

    #region Face

    [Header("Face")] [SerializeField] private ParticleSystem _luciferParticleSystem;

    #endregion

    [ClientRpc]
    public void RpcInitialize(float damage, float range, Player player, float maxTargets, float tickInterval)
    {
        _damage = damage;
        _range = range;
        _player = player;
        // The cap is truncated toward zero, so 3.9 allows 3 targets.
        _maxTargets = (int)maxTargets;
        _tickInterval = tickInterval;

        // The visual scale grows by a fifth of the size ratio, e.g. ratio 1 gives 1.2.
        transform.localScale = Vector3.one * (1 + player.PlayerScaleController.PlayerScaleRatio / 5);
        // ReSharper disable once MethodHasAsyncOverload
        DamageLoopTask(2).Forget();
    }

    public void OnSpawned()
    {
        _cts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    }

    public void OnDespawned()
    {
        // Clearing the subscribers keeps listeners from a previous use of this pooled object from
        // hearing later ticks.
        OnDamageTick = null;
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
    }

    private async UniTask DamageLoopTask(float initialDelay)
    {
        try
        {
            await UniTask.Delay(TimeSpan.FromSeconds(initialDelay),
                cancellationToken: _cts.Token);
            while (!_cts.Token.IsCancellationRequested)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(_tickInterval), cancellationToken: _cts.Token);
                // A missing or dead player skips this tick but keeps the loop running.
                if (_player == null || _player.IsDead) continue;
                var position = transform.position;
                // The range is multiplied by the current size ratio on every tick, e.g. range 2 at
                // ratio 1.5 reaches 3.
                var targets = EntityManager.GetAttackTargetsInRange(_player.AttackTargets,
                    _range * _player.PlayerScaleController.PlayerScaleRatio, position, ExplosionManager.YRatio);

                // The pooled list goes back to the pool when this iteration ends, so it must not
                // be kept past the tick.
                using var returnToPool = CollectionPool<List<LivingEntity>, LivingEntity>.Get(out var livingTargets);
                foreach (var entity in targets)
                {
                    if (entity is LivingEntity { IsDead: false } livingEntity)
                    {
                        livingTargets.Add(livingEntity);
                    }
                }

                // Shuffling and then taking the first targetCount gives a random subset; a cap of
                // zero or less hits no one.
                livingTargets.Shuffle();
                var targetCount = Math.Min(_maxTargets, livingTargets.Count);

                for (var i = 0; i < targetCount; i++)
                {
                    if (_cts.Token.IsCancellationRequested)
                    {
                        break;
                    }

                    var target = livingTargets[i];
                    target.TakeDamage(new AttackEventBuilder(_player, _damage)
                        .SetDamageType(DamageType.Execution)
                        .SetKnockBackTime(1)
                        .SetStrength(0)
                        .Build());

                    // The effect is requested for every hit, not only for kills, and
                    // CreateKillEffect sends it only from the server.
                    if (_luciferKillEffect.Value != null)
                    {
                        CreateKillEffect(target.transform.position);
                    }
                }

                if (NetworkServer.active) OnDamageTick?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    #region Effects

    [Header("Effects")] [SerializeField] private LazyAddressable<GameObject> _luciferKillEffect = new("LuciferKillEffect");

    private void CreateKillEffect(Vector3 position)
    {
        if (_luciferKillEffect.Value == null) return;

        if (NetworkServer.active)
        {
            RpcCreateKillEffect(position);
        }
    }

    [ClientRpc]
    private void RpcCreateKillEffect(Vector3 position)
    {
        // Sets z to 0 and lowers y by 0.2 before the effect is spawned.
        var effectPosition = new Vector3(position.x, position.y - 0.2f, 0);

        NetworkSingleton<EffectManager>.Instance.CreateEffect(_luciferKillEffect.Value, effectPosition, Quaternion.identity);
    }

    #endregion

    private void OnDrawGizmos()
    {
        // Draws the same ellipse the tick queries, centered on the player.
        if (_player == null) return;
        Gizmos.color = Color.red;
        var center = _player != null ? (Vector3)_player.CenterPos : transform.position;

        // Save the current gizmos matrix
        var originalMatrix = Gizmos.matrix;

        // Set a scaled matrix for the ellipse effect
        Gizmos.matrix = Matrix4x4.TRS(center, Quaternion.identity,
            new Vector3(1, ExplosionManager.YRatio, 1));

        // Draw the sphere (which will appear as an ellipse due to the scaling)
        Gizmos.DrawWireSphere(Vector3.zero, _range * _player.PlayerScaleController.PlayerScaleRatio);

        // Restore the original gizmos matrix
        Gizmos.matrix = originalMatrix;
    }
}
