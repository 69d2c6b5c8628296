/*
 * Drives a pooled ground spike that the server arms with Shot: it plays a sound on every client,
 * optionally shows a warning area, and starts the rise animation through RpcSpikeUp. Animation
 * events then drive the hit. OnSpawned wires OnSpikeUp, which waits briefly and makes one damage
 * check, and OnSpikeDown, which cancels the token and lets the server return the spike to the
 * pool. Each client damages only its own local player, and the server damages AI players.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Unity.Mathematics;
using UnityEngine;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;

public class Spike : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private ParticleSystem _spikeUpEffect;
    [SerializeField] private ParticleSystem _bigSpikeUpEffect;
    
    private bool _isBigAttack;
    private SmartAnimationEvent _animationEventTrigger;
    private float _yRatio = 1f;
    /// <summary>
    /// 0.0833 seconds becomes 83 milliseconds after the int cast in AttackAfterWaitAsync.
    /// </summary>
    private float _waitTime = 0.0833f;
    private float _spikeAttackScale;
    private List<LivingEntity> _attackedEntities = new();
    private CancellationTokenSource _cancellationTokenSource;
    private static readonly int SpikeUpHash = Animator.StringToHash("SpikeUp");
    private static readonly int DelayHash = Animator.StringToHash("Delay");
    private static readonly int IsBigAttackHash = Animator.StringToHash("IsBigAttack");
    
    private Animator _animator;
    private AttackEvent _attackEvent;
    private void Awake()
    {
        _animationEventTrigger = GetComponentInChildren<SmartAnimationEvent>();
        _animator = _animationEventTrigger.GetComponent<Animator>();
    }

    public void Shot(AttackEvent attackEvent, float delayTime, float spikeAttackScale, float yRatio = 1f, bool isBigAttack = false, bool warn = true)
    {
        _yRatio = yRatio;
        _attackEvent = attackEvent;

        // A fresh source for each shot; OnSpikeDown, OnDespawned and OnDestroy cancel it.
        _cancellationTokenSource = new CancellationTokenSource();
        
        RpcPlaySound(isBigAttack);
        
        if (warn)
        {
            if (isBigAttack)
            {
                // The warning radius is half the attack scale, the same radius AttackOnce uses,
                // and it lasts for the rise delay.
                NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.GroundBigCrackWarning, 
                    this.transform.position,
                    this.transform.position,
                    delayTime,
                    spikeAttackScale / 2, true, _yRatio);
            }
            else
            {
                NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.GroundCrackWarning, 
                    this.transform.position,
                    this.transform.position,
                    delayTime,
                    spikeAttackScale / 2, true, _yRatio);
            }
        }
        
        // The attack event goes to clients because each client runs AttackOnce itself.
        RpcSpikeUp(delayTime, spikeAttackScale, isBigAttack, _attackEvent, warn);
    }

    [ClientRpc]
    private void RpcPlaySound(bool isBigAttack)
    {
        SoundEnum soundEnum = isBigAttack ? SoundEnum.Rafflesia_BigSpike : SoundEnum.Rafflesia_SmallSpike;
        // Big spikes can be heard farther away, and only small spikes get a random pitch.
        float maxDistance = isBigAttack ? 15f : 8f;
        float minDistance = isBigAttack ? 3f : 1f;
        float volume = isBigAttack ? 0.3f : 0.3f;
        SoundData data = new SoundData
        {
            SoundEnum = soundEnum,
            Volume = volume,
            MinDistance = minDistance,
            MaxDistance = maxDistance,
            Position = transform.position,
            IsRandomPitch = !isBigAttack,
        };
        MonoSingleton<SoundManager>.Instance.PlaySound(data);
    }

    private void AttackOnce()
    {
        if (_isBigAttack)
        {
            _bigSpikeUpEffect.Play();
            MonoSingleton<ShakeCamera>.Instance.GoShake(2f, 0.5f);
        }
        
        // The yRatio passed here matches the warning shape given in Shot.
        IEnumerable<Entity> targets = EntityManager.GetAttackTargetsInRange(EntityType.Player, _spikeAttackScale / 2, this.transform.position, _yRatio);
        
        foreach (var targetEntity in targets)
        {
            if(targetEntity == null) continue;
            
            LivingEntity target = targetEntity as LivingEntity;
            
            // _attackedEntities stops one spike from hitting the same target twice; it is reset by
            // RpcSpikeUp and OnDespawned.
            if(target == null || target.IsDead || _attackedEntities.Contains(target)) continue;

            if (target is Player player)
            {
                // Skips remote players. On the server, AI players are hit as well, so each hit is
                // applied on only one machine.
                if (!player.isLocalPlayer && (!player.IsAI || !NetworkServer.active))
                {
                    continue;
                }

                if (_attackEvent?.attacker?.CanAttack(player) == false)
                {
                    continue;
                }
            }
            
            if (_attackEvent != null)
            {
                // Each target gets its own copy of the attack event.
                AttackEvent attackEventClone = new AttackEvent(_attackEvent);
                target.TakeDamage(attackEventClone);
                _attackedEntities.Add(target);
            }
            else
            {
                Debug.LogWarning("AttackEvent is not initialized for Spike.");
            }
        }
    }

    private async UniTask AttackTask()
    {
        _attackedEntities.Clear();
        if (_cancellationTokenSource == null || _cancellationTokenSource.Token.IsCancellationRequested)
        {
            return;
        }
        
        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            await UniTask.Yield(_cancellationTokenSource.Token);
            
            AttackOnce();
        }
    }

    [ClientRpc]
    private void RpcSpikeUp(float delay, float spikeAttackScale, bool isBigAttack, AttackEvent attackEvent, bool warn)
    {
        _spikeAttackScale = spikeAttackScale;
        _attackEvent = attackEvent;
        _isBigAttack = isBigAttack;
        
        _animator.SetBool(IsBigAttackHash, isBigAttack);
        // The animator receives the reciprocal of the delay; for example, a delay of 0.5 gives 2.
        _animator.SetFloat(DelayHash, 1f / delay);
        _animator.SetTrigger(SpikeUpHash);
        
        _attackedEntities.Clear();

        if (!warn)
        {
            _spikeUpEffect.Play();
        }
        // With a warning, the emission stays off until the spike rises; without one, the effect
        // runs from the start.
        var emission = _spikeUpEffect.emission;
        emission.enabled = !warn;
    }

    private void OnSpikeUp()
    {
        var emission = _spikeUpEffect.emission;
        emission.enabled = false;
        // Stopping and clearing removes any particles left over from the no-warning case.
        _spikeUpEffect.Stop();
        _spikeUpEffect.Clear();

        AttackAfterWaitAsync().Forget();
    }

    private async UniTask AttackAfterWaitAsync()
    {
        // This delay takes no token, so the single hit still happens if the spike is cancelled
        // during the wait.
        await UniTask.Delay((int)(_waitTime * 1000f));
        
        AttackOnce();
    }

    private void OnSpikeDown()
    {
        // Only the server releases to the network pool; clients just cancel.
        _cancellationTokenSource?.Cancel();
        
        if(NetworkServer.active)
            NetworkPoolManager.Release(this);
    }

    public void OnSpawned()
    {
        // Set on each spawn so the pooled spike's animation events call back into this instance.
        _animationEventTrigger.Init(OnSpikeUp, OnSpikeDown);
    }

    public void OnDespawned()
    {
        // Dropping the attack event keeps a reused spike from carrying the previous shot's damage.
        _cancellationTokenSource?.Cancel();
        
        _attackEvent = null;
        _attackedEntities.Clear();
    }

    private void OnDestroy()
    {
        // Disposing after cancel and nulling the field means later null-conditional calls do
        // nothing.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }
}
