/*
 * Takes over the live particles of the attached ParticleSystem and moves them by hand as
 * projectiles. GoPause freezes the system, snapshots the current particles into per-particle
 * records aimed at the target (or along +X without one), and jitters each one through a pooled
 * child Transform shaken by DOTween. GoAttack releases those transforms and accelerates each
 * record along its direction for AttackDuration seconds, reporting hits through OnHit, then
 * resumes playback. Both runs share one cancellation source, and starting either cancels the
 * previous run. GoAttack relies on GoPause having run first, because the particle arrays are only
 * built there.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class ParticleProjectile : NetworkBehaviour
{
  private ParticleSystem _particleSystem;
  private ParticleSystem.Particle[] _particles;
  private Entity _target;
  private CancellationTokenSource _cancellationTokenSource;
  /// <summary>
  /// Per-particle record. It is a class, so changes made through the update methods' parameter
  /// persist in the array, and Index ties it to its slot in _particles.
  /// </summary>
  private class ParticleProjectileStruct
  {
    public Vector3 Dir;
    public Vector3 Position;
    public Vector3 Velocity;
    /// <summary>
    /// Cleared on a hit; both update methods then skip the record.
    /// </summary>
    public bool IsEnable = true;
    public Transform ShakePos;
    public int Index;
  }
  private float _speed;
  [SerializeField] private float _attackScale;
  public float AttackDuration = 1f;
  /// <summary>
  /// Pool of child transforms used as shake anchors; GetTransform reuses inactive ones before
  /// creating more.
  /// </summary>
  private List<Transform> _secretTransforms = new();
  EntityType _attackTargets;
  private ParticleProjectileStruct[] _particleProjectileStructs;
  public Action<Entity, Vector2> OnHit;

  void Awake()
  {
    _particleSystem = GetComponent<ParticleSystem>();
  }
  public void SetTarget(Entity entity)
  {
    _target = entity;
  }

  public void SetSpeed(float speed)
  {
    _speed = speed;
  }

  protected async UniTask PauseParticle(CancellationTokenSource cancellationTokenSource)
  {
    _particleSystem.Pause();
    // Only particles alive at pause time are tracked; particles emitted later are not moved.
    _particles = new ParticleSystem.Particle[_particleSystem.particleCount];
    _particleSystem.GetParticles(_particles);
    _particleProjectileStructs = new ParticleProjectileStruct[_particles.Length];
    for (int i = 0; i < _particles.Length; i++)
    {
      Vector3 dir;
      if (_target != null)
      {
        // Direction is fixed here once per pause, so particles do not steer toward the target
        // afterwards.
        dir = (_target.gameObject.transform.position - _particles[i].position).normalized;
      }
      else
      {
        dir = Vector3.right;
      }
      _particleProjectileStructs[i] = new ParticleProjectileStruct
      {
        Dir = dir,
        Position = _particles[i].position,
        Velocity = Vector3.zero,
        Index = i,
      };
    }
    for (int i = 0; i < _particles.Length; i++)
    {
      // The anchor is placed on the particle before the shake starts, so the jitter is centred on
      // where the particle froze.
      _particleProjectileStructs[i].ShakePos = GetTransform();
      _particleProjectileStructs[i].ShakePos.transform.position = _particles[i].position;
      _particleProjectileStructs[i].ShakePos.DOShakePosition(0.5f, 0.1f, 20, 90, false, false);
    }
    while (!cancellationTokenSource.IsCancellationRequested)
    {
      for (int i = 0; i < _particles.Length; i++)
      {
        UpdateShakeProjectile(_particleProjectileStructs[i]);
      }
      _particleSystem.SetParticles(_particles, _particles.Length);
      await UniTask.Yield(cancellationTokenSource.Token);
    }
  }
  /// <summary>
  /// Returns the first inactive pooled transform after reactivating it, or else creates a new child
  /// object and adds it to the pool.
  /// </summary>
  Transform GetTransform()
  {
    foreach (Transform secretTransform in _secretTransforms)
    {
      if (!secretTransform.gameObject.activeSelf)
      {
        secretTransform.gameObject.SetActive(true);
        return secretTransform;
      }
    }
    var gameObject = new GameObject();
    gameObject.transform.SetParent(transform);
    _secretTransforms.Add(gameObject.transform);
    return gameObject.transform;
  }

  void ResetSecretTransforms()
  {
    foreach (Transform secretTransform in _secretTransforms)
    {
      secretTransform.DOKill();
      secretTransform.gameObject.SetActive(false);
    }
  }

  public void GoPause()
  {
    _cancellationTokenSource?.Cancel();
    // Linking to destroyCancellationToken also stops the loop when this object is destroyed.
    _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    PauseParticle(_cancellationTokenSource).Forget();
  }

  public void GoAttack()
  {
    _cancellationTokenSource?.Cancel();
    _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
    Attack(_cancellationTokenSource).Forget();
  }

  void OnDestroy()
  {
    _cancellationTokenSource?.Cancel();
  }

  void OnDisable()
  {
    _cancellationTokenSource?.Cancel();
  }

  protected async UniTask Attack(CancellationTokenSource cancellationTokenSource)
  {
    // Stops the shake tweens so the anchors can be reused by the next pause.
    ResetSecretTransforms();
    var curTime = Time.time;
    while (!cancellationTokenSource.IsCancellationRequested)
    {
      for (int i = 0; i < _particles.Length; i++)
      {
        UpdateProjectile(_particleProjectileStructs[i]);
      }
      if (curTime + AttackDuration <= Time.time)
      {
        break;
      }
      _particleSystem.SetParticles(_particles, _particles.Length);
      await UniTask.Yield(cancellationTokenSource.Token);
    }
    // Reached when the duration elapses; a cancellation thrown from the awaited Yield skips it.
    _particleSystem.Play();
  }

  void UpdateShakeProjectile(ParticleProjectileStruct particleProjectileStruct)
  {
    if (!particleProjectileStruct.IsEnable)
    {
      return;
    }
    particleProjectileStruct.Position = particleProjectileStruct.ShakePos.position;
    _particles[particleProjectileStruct.Index].position = particleProjectileStruct.Position;
  }

  void UpdateProjectile(ParticleProjectileStruct particleProjectileStruct)
  {
    if (!particleProjectileStruct.IsEnable)
    {
      return;
    }

    // Velocity grows by _speed times Dir every frame, regardless of frame time: with _speed 2,
    // after three frames it is 6 times Dir.
    particleProjectileStruct.Velocity += _speed * particleProjectileStruct.Dir;
    particleProjectileStruct.Position += particleProjectileStruct.Velocity * Time.deltaTime;
    _particles[particleProjectileStruct.Index].position = particleProjectileStruct.Position;
    var trgets = EntityManager.GetAttackTargetsInRange(_attackTargets, _attackScale, particleProjectileStruct.Position, 0.64f, false, false, false);
    if (trgets.Count > 0)
    {
      foreach (var entity in trgets)
      {
        OnHit?.Invoke(entity, particleProjectileStruct.Position);
        // Every entity in range receives OnHit, then the record is disabled and a zero remaining
        // lifetime lets the system remove the particle once the array is written back.
        particleProjectileStruct.IsEnable = false;
        _particles[particleProjectileStruct.Index].remainingLifetime = 0;
      }
    }
  }

  public void SetAttackTarget(EntityType attackTargets)
  {
    _attackTargets = attackTargets;
  }
}
