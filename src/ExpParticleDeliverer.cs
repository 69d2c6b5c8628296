/*
 * A local pooled particle that carries exp to a player's collider, or to the tombstone collider
 * when that player is dead. For the first spreadDuration seconds its velocity is pushed toward the
 * target in proportion to its launch speed. After that the velocity is blended toward a homing
 * velocity shaped by forceCurve. Once a step would reach the target, the server adds exp to a
 * living player and the particle returns to the pool. Tuning comes from one shared
 * ExpParticleParam loaded from Resources before the first scene loads.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(TrailRenderer))]
public class ExpParticleDeliverer : MonoBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    private static ExpParticleParam _expParticleParam;

    private int _exp;
    private float _timer;

    private float _startSpeed;
    private float _spreadDuration;

    private Player _player;
    private Vector2 _velocity;

    private TrailRenderer _trailRenderer;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Init()
    {
        // Loaded once for all instances; every FixedUpdate reads forces and the curve from it.
        _expParticleParam = Resources.Load<ExpParticleParam>("ExpParticleParam");
    }

    void Awake()
    {
        _trailRenderer = GetComponent<TrailRenderer>();
    }

    void OnEnable()
    {
        _timer = 0;
    }

    public void Initialize(int expCount, float spreadDuration, Player player, Vector2 velocity)
    {
        this._exp = expCount;
        this._player = player;
        this._velocity = velocity;

        // The launch speed scales both the spread force and the homing force.
        _startSpeed = velocity.magnitude;
        _spreadDuration = spreadDuration;

        // Size follows exp: 50 exp gives a trail width and scale of 0.5.
        float scale = expCount * 0.01f;
        _trailRenderer.startWidth = scale;
        transform.localScale = scale * Vector3.one;

        // A dead player with no tombstone gets a subscription. If the tombstone already exists,
        // the handler is called directly, and it only unsubscribes.
        if (_player.IsDead)
        {
            if (_player.Tombstone == null)
            {
                _player.OnTombstoneInitialized += OnTombstoneInitialized;
            }
            else
            {
                OnTombstoneInitialized(_player.Tombstone);
            }
            return;
        }

        _player.OnTombstoneInitialized += OnTombstoneInitialized;
    }

    private async UniTask WaitTombstone()
    {
        await UniTask.WaitUntil(() => _player.Tombstone != null);
        _player.OnTombstoneInitialized -= OnTombstoneInitialized;
    }

    private void PlayerHit()
    {
        // A dead player gets no exp here; the particle only waits for the tombstone and is
        // released.
        if (_player.IsDead)
        {
            WaitTombstone().Forget();
        }
        else if (NetworkServer.active)
        {
            _player.PlayerLevel.AddExp(_exp);
        }

        _trailRenderer.Clear();
        _timer = 0;
        _velocity = Vector2.zero;
        PoolManager.Release(gameObject);
    }

    private void OnTombstoneInitialized(Tombstone tombstone)
    {
        _player.OnTombstoneInitialized -= OnTombstoneInitialized;
    }

    private void FixedUpdate()
    {
        // Releases the particle if it was never given a player or that player was destroyed.
        if (_player == null)
        {
            PoolManager.Release(gameObject);
            return;
        }
        _timer += Time.fixedDeltaTime;

        // The timer is capped at 1, so after one second the curve input and the time factor in the
        // homing blend stop growing.
        _timer = Mathf.Clamp(_timer, 0, 1);

        // Spin is 1440 degrees per second, scaled by the force curve at the time since spreading
        // ended.
        transform.Rotate(Vector3.forward, 1440 * Time.fixedDeltaTime * _expParticleParam.forceCurve.Evaluate(_timer - _spreadDuration), Space.Self);


        Vector2 targetPos;
        if (_player.IsDead)
        {
            if (_player.Tombstone == null)
            {
                targetPos = (Vector2)_player.transform.position + _player.Collider2D.offset;
            }
            else
            {
                targetPos = (Vector2)_player.Tombstone.Collider2D.transform.position + _player.Tombstone.Collider2D.offset;
            }
        }
        else
        {
            targetPos = (Vector2)_player.transform.position + _player.Collider2D.offset;
        }

        bool isSpreading = _timer < _spreadDuration;

        Vector2 pos = transform.position;
        Vector2 diff = targetPos - pos;
        float sqrDistance = diff.sqrMagnitude;

        if (isSpreading)
        {
            _velocity += _expParticleParam.spreadTowardForce * _startSpeed * Time.fixedDeltaTime * diff.normalized;
        }
        else
        {
            // Both the target velocity and the blend rate grow with the timer, so homing tightens
            // over the first second.
            _velocity = Vector2.Lerp(_velocity, _expParticleParam.towardForce * _expParticleParam.forceCurve.Evaluate(_timer - _spreadDuration) * _timer * _startSpeed * diff.normalized, Time.fixedDeltaTime * _expParticleParam.towardLerpSpeed * _timer);
        }

        // This checks whether this step reaches the target, comparing squared values. At speed 10
        // and a 0.02 s step, a hit happens within 0.2 units (squared 0.04).
        if (sqrDistance <= _velocity.sqrMagnitude * Time.fixedDeltaTime * Time.fixedDeltaTime)
        {
            PlayerHit();
        }
        transform.position += (Vector3)(_velocity * Time.fixedDeltaTime);
    }

    public void OnSpawned()
    {
        CheckTrailRenderer().Forget();
    }

    public void OnDespawned()
    {
        _trailRenderer.Clear();
    }

    /// <summary>
    /// The trail is cleared one frame after spawn, so it does not stretch from the particle's
    /// previous position in the pool.
    /// </summary>
    private async UniTask CheckTrailRenderer()
    {
        await UniTask.DelayFrame(1);
        _trailRenderer.Clear();
    }
}
