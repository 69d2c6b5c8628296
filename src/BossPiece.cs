/*
 * Simulates a knocked-back fragment on a top-down plane with a separate fake height: a planar
 * velocity moves the transform while a gravity-driven height velocity lifts a child transform.
 * Damage events, explosions and aimed throws start motion through ApplyVelocityKnockBack. Update
 * then steps height, then drag or friction with movement and rotation, then the stop check, until
 * the piece rests. Floor, wall, player and external bounces scale speed by elasticity and, on the
 * server, notify the child BossPieceAnimation components. Pool spawn resets the state and
 * registers the piece with BossPieceManager; despawn unregisters it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DirectionType;
using DG.Tweening;
using CyvaVan.GlobalEntry;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using R3;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class BossPiece : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField]
    private float _hitKnockBackForce = 3f;

    [SerializeField]
    private float _hitHeightForce = 2f;

    protected float HitKnockBackForce => _hitKnockBackForce;

    protected float HitHeightForce => _hitHeightForce;

    [SerializeField]
    private float _gravity = 15f;

    [SerializeField]
    private float _minBounceVelocity = 0.3f;

    [SerializeField]
    private float _airResistance = 0.05f;

    [SerializeField]
    private float _mass = 0.43f;

    [SerializeField]
    private float _elasticity = 0.75f;

    /// <summary>
    /// Kept as a float because it also divides the bounce count to pick the point on _bounceCurve.
    /// Once this many floor bounces have happened, the piece stops bouncing and settles.
    /// </summary>
    [SerializeField]
    private float _maxBounceCount = 8f;

    /// <summary>
    /// Multiplies each floor bounce speed. The default eases from 1 at the first bounce down to 0,
    /// so later bounces shrink faster than elasticity alone would make them.
    /// </summary>
    [SerializeField]
    private AnimationCurve _bounceCurve = AnimationCurve.EaseInOut(0f, 1f, 1f, 0f);

    [SerializeField]
    private float _objectRadius = 0.11f;

    [SerializeField]
    private float _groundFrictionCoeff = 5f;

    private List<BossPieceAnimation> _pieceAnimations = new List<BossPieceAnimation>();

    protected List<BossPieceAnimation> PieceAnimations => _pieceAnimations;

    [Header("Physics Constants")]
    [SerializeField]
    private float _randomOffsetRange = 0.1f;

    [SerializeField]
    private float _energyLossPerBounce = 0.08f;

    [SerializeField]
    private float _bounceSpeedVariationMin = 0.8f;

    [SerializeField]
    private float _bounceSpeedVariationMax = 0.95f;

    [SerializeField]
    private float _movementStopThreshold = 0.02f;

    /// <summary>
    /// Planar velocity in world x and y; height motion lives separately in _heightVelocity and
    /// _currentHeight.
    /// </summary>
    private Vector2 _currentVelocity = Vector2.zero;

    [Header("Corner Escape Settings")]
    [SerializeField]
    private float _cornerEscapeDistanceThreshold = 5f;

    [SerializeField]
    private float _cornerEscapeForce = 8f;

    [SerializeField]
    private float _cornerEscapeHeightForce = 5f;

    [SerializeField]
    private float _cornerEscapeCooldown = 3f;

    /// <summary>
    /// Sliding window of the positions at the last CornerEscapeTrackCount hits, oldest first, used
    /// to tell when hits keep landing in one small area.
    /// </summary>
    private readonly List<Vector2> _hitPositions = new ();

    private const int CornerEscapeTrackCount = 30;

    private float _cornerEscapeCooldownEndTime;

    [SerializeField]
    private Transform _heightTransform;

    [SerializeField]
    private Transform _rotationTransform;

    [SerializeField]
    private RotationMode _rotationMode = RotationMode.None;

    /// <summary>
    /// Fixed step used only by the prediction helpers. The live simulation steps by Time.deltaTime
    /// instead, so predicted and real paths can differ slightly.
    /// </summary>
    private const float PhysicsTimeStep = 0.02f;

    private float _heightVelocity;

    private bool _isKnockedBack;

    [Header("ToMovementDirection Rotation Settings")]
    [SerializeField]
    private float _maxRotateDegrees = 45f;

    protected float CurrentHeight => _currentHeight;

    public RotationMode CurRotationMode => _rotationMode;

    /// <summary>
    /// Height is clamped at zero, so a piece without a height transform always counts as grounded
    /// and only ever uses ground friction.
    /// </summary>
    public bool IsGrounded => _currentHeight <= 0f;

    public Vector2 CurrentVelocity => _currentVelocity;

    public bool IsMovementStopped => _currentVelocity.magnitude <= _movementStopThreshold;

    /// <summary>
    /// Only checks that height velocity is not upward beyond the threshold, so any falling speed
    /// counts as stopped; termination also needs IsGrounded.
    /// </summary>
    public bool IsHeightStopped => _heightVelocity <= _movementStopThreshold;

    private const string DefaultId = "Entity_Fragment_215";

    private LivingEntity _livingEntity;

    private float _currentHeight;

    private int _bounceCount;

    private float _lastPlayerCollisionTime;

    private const float PlayerCollisionCooldown = 0.2f;

    private bool _isFlipped;

    /// <summary>
    /// Requires a LivingEntity on the same object; subscribing here routes every server-side damage
    /// event into the knockback logic. Child animations are collected including inactive ones.
    /// </summary>
    private void Awake()
    {
        _livingEntity = GetComponent<LivingEntity>();
        _livingEntity.SetId(DefaultId);
        _livingEntity.OnServerDamageTaken += this.OnServerDamageTaken;

        _pieceAnimations.AddRange(GetComponentsInChildren<BossPieceAnimation>(true));
    }

    /// <summary>
    /// Physics runs only between a knockback and the stop detected by CheckPhysicsTermination.
    /// </summary>
    protected virtual void Update()
    {
        if (_isKnockedBack)
        {
            UpdatePhysics();
        }
    }

    private void OnBottomBounce()
    {
        foreach (var pieceAnimation in PieceAnimations)
        {
            pieceAnimation.OnBounceBottom();
        }
    }

    private void OnWallBounce()
    {
        foreach (var pieceAnimation in PieceAnimations)
        {
            pieceAnimation.OnBounceWall();
        }
    }

    /// <summary>
    /// Pieces higher than 5 ignore hits entirely. Below that, the hit animation always plays, but
    /// movement waits out the corner escape cooldown, and a detected corner escape replaces the
    /// normal knockback.
    /// </summary>
    protected virtual void OnServerDamageTaken(AttackEvent attackEvent)
    {
        if (CurrentHeight > 5f)
        {
            return;
        }

        foreach (var pieceAnimation in PieceAnimations)
        {
            pieceAnimation.OnHit(attackEvent);
        }

        if (Time.time < _cornerEscapeCooldownEndTime)
        {
            return;
        }

        if (CheckCornerEscape(attackEvent))
        {
            return;
        }

        ApplyVelocityKnockBack(transform.position, attackEvent.direction, _hitKnockBackForce, _hitHeightForce);
    }

    /// <summary>
    /// Records this hit and, once the window holds CornerEscapeTrackCount positions, compares all
    /// 435 pairs for the largest spread. The window is only trimmed from the front, so it always
    /// holds the most recent hits.
    /// </summary>
    private bool CheckCornerEscape(AttackEvent attackEvent)
    {
        if (Time.time < _cornerEscapeCooldownEndTime)
        {
            return false;
        }

        _hitPositions.Add(transform.position);

        if (_hitPositions.Count > CornerEscapeTrackCount)
        {
            _hitPositions.RemoveAt(0);
        }

        if (_hitPositions.Count < CornerEscapeTrackCount)
        {
            return false;
        }

        float maxDistance = 0f;
        for (int i = 0; i < _hitPositions.Count; i++)
        {
            for (int j = i + 1; j < _hitPositions.Count; j++)
            {
                float distance = Vector2.Distance(_hitPositions[i], _hitPositions[j]);
                if (distance > maxDistance)
                {
                    maxDistance = distance;
                }
            }
        }

        // The escape fires when the spread of hit positions stays below the threshold; a larger
        // spread returns false and keeps the window.
        if (maxDistance >= _cornerEscapeDistanceThreshold)
        {
            return false;
        }

        // Clearing means the next escape needs a fresh full window of hits after the cooldown
        // ends.
        _hitPositions.Clear();
        _cornerEscapeCooldownEndTime = Time.time + _cornerEscapeCooldown;

        OnCornerEscapeDetected(attackEvent);
        return true;
    }

    /// <summary>
    /// Launches away from the attacker. Forces are multiplied by _mass, which
    /// ApplyVelocityKnockBack divides out again, so the settings act directly as speeds: 8 planar
    /// and 5 upward by default.
    /// </summary>
    protected virtual void OnCornerEscapeDetected(AttackEvent attackEvent)
    {
        Vector2 escapeDirection = -attackEvent.direction.normalized;

        ApplyVelocityKnockBack(transform.position, escapeDirection, _cornerEscapeForce * _mass,
            _cornerEscapeHeightForce * _mass);
    }

    /// <summary>
    /// Aims a launch by solving for a force whose predicted in-air distance until first landing
    /// matches the gap. That force is used for both planar and upward speed, so flight time and
    /// range stay coupled. The random offset, later bounces and per-frame stepping make the resting
    /// point approximate.
    /// </summary>
    public void ThrowToPoint(Vector2 targetPoint)
    {
        var distance = Vector2.Distance(targetPoint, transform.position);

        var requiredForce = CalculateForceForDistance(distance);

        var airTime = CalculateAirTimeWithHeightForce(requiredForce);

        var calculatedDistance = CalculateHorizontalDistanceWithAirResistance(requiredForce, airTime);

        Debug.Log($"Distance: {distance}, RequiredForce: {requiredForce}, AirTime: {airTime}, CalculatedDistance: {calculatedDistance}, name: {gameObject.name}");

        Vector2 direction = (targetPoint - (Vector2)transform.position).normalized;

        ApplyVelocityKnockBack(transform.position, direction, requiredForce, requiredForce);
    }

    /// <summary>
    /// Predicts time in the air by stepping a launch at heightForce / _mass under _gravity in
    /// PhysicsTimeStep steps until the piece is at or below zero while falling. For example, force
    /// 0.43 gives speed 1 and, with gravity 15, lands after 8 steps, 0.16 s. Zero force returns one
    /// step; the loop stops after 100 s.
    /// </summary>
    public float CalculateAirTimeWithHeightForce(float heightForce)
    {
        float verticalVelocity = heightForce / _mass;

        float currentHeight = 0f;

        float currentVelocity = verticalVelocity;

        float time = 0f;

        do
        {
            currentHeight += currentVelocity * PhysicsTimeStep;
            currentVelocity -= _gravity * PhysicsTimeStep;
            time += PhysicsTimeStep;

            if (currentHeight <= 0 && currentVelocity <= 0)
            {
                break;
            }
        } while (time <= 100f);

        return time;
    }

    /// <summary>
    /// Predicts planar distance over duration with drag proportional to speed, clipping the last
    /// step so the total time equals duration. It ends early once speed falls to the stop
    /// threshold, so a force giving speed at or below that threshold returns 0.
    /// </summary>
    public float CalculateHorizontalDistanceWithAirResistance(float horizontalForce, float duration)
    {
        float initialVelocity = horizontalForce / _mass;

        float distance = 0f;

        float velocity = initialVelocity;

        float time = 0f;

        while (time < duration && velocity > _movementStopThreshold)
        {
            float deltaTime = Mathf.Min(PhysicsTimeStep, duration - time);

            if (velocity > 0)
            {
                float resistance = _airResistance * velocity;
                velocity -= resistance * deltaTime;
            }

            if (velocity < 0)
            {
                velocity = 0;
            }

            distance += velocity * deltaTime;
            time += deltaTime;
        }

        return distance;
    }

    /// <summary>
    /// Finds the force whose predicted air distance matches targetDistance. It first grows the
    /// upper bound from 10 by ×1.5 until its distance reaches the target, then bisects between 0
    /// and that bound for up to 50 rounds. It returns early when within 0.001 and relies on
    /// distance rising with force.
    /// </summary>
    public float CalculateForceForDistance(float targetDistance)
    {
        float minForce = 0f;

        float maxForce = 10f;

        float tolerance = 0.001f;

        float force = 1f;

        for (int i = 0; i < 100; i++)
        {
            float falltime = CalculateAirTimeWithHeightForce(maxForce);

            float testDistance = CalculateHorizontalDistanceWithAirResistance(maxForce, falltime);

            if (testDistance >= targetDistance)
            {
                break;
            }

            maxForce *= 1.5f;
        }

        for (int i = 0; i < 50; i++)
        {
            force = (minForce + maxForce) / 2f;

            float falltime = CalculateAirTimeWithHeightForce(force);

            float calculatedDistance = CalculateHorizontalDistanceWithAirResistance(force, falltime);

            if (Mathf.Abs(calculatedDistance - targetDistance) < tolerance)
            {
                return force;
            }

            if (calculatedDistance < targetDistance)
            {
                minForce = force;
            }
            else
            {
                maxForce = force;
            }
        }

        return force;
    }

    /// <summary>
    /// A Mirror ClientRpc, so when the server calls it each client applies the launch from the
    /// server's position passed in startPos. The random offset skews direction and speed by up to
    /// _randomOffsetRange per axis.
    /// </summary>
    [ClientRpc]
    protected virtual void ApplyVelocityKnockBack(Vector2 startPos, Vector2 direction, float horizontalForce,
        float heightForce)
    {
        transform.position = startPos;

        // Force divided by _mass gives the launch speeds, e.g. 3 / 0.43 ≈ 6.98.
        float horizontalSpeed = horizontalForce / _mass;

        float heightSpeed = heightForce / _mass;

        Vector2 randomOffset = new Vector2(
            Random.Range(-_randomOffsetRange, _randomOffsetRange),
            Random.Range(-_randomOffsetRange, _randomOffsetRange)
        );

        _currentVelocity = (direction.normalized + randomOffset) * horizontalSpeed;

        // Without a height transform, the piece never leaves the ground and the upward force has
        // no effect.
        if (_heightTransform != null)
        {
            _heightVelocity = heightSpeed;
        }

        // Resetting the bounce count gives every new launch the full set of floor bounces.
        _bounceCount = 0;
        _isKnockedBack = true;
    }

    /// <summary>
    /// Order matters: height is updated first so the grounded check that picks friction or drag
    /// sees this frame's height, and the stop check sees the results of both.
    /// </summary>
    protected virtual void UpdatePhysics()
    {
        float deltaTime = Time.deltaTime;

        UpdateHeightPhysics(deltaTime);

        UpdateRotationAndMovement(deltaTime);

        CheckPhysicsTermination();
    }

    protected virtual void UpdateHeightPhysics(float deltaTime)
    {
        if (_heightTransform == null) return;

        _currentHeight += _heightVelocity * deltaTime;

        _heightVelocity -= _gravity * deltaTime;

        // A floor bounce happens only when landing while falling with bounces left. Example:
        // falling at 4 with count 2 gives 4 × 0.75 × (1 − 2 × 0.08) = 2.52, times the default
        // curve at 0.25 (≈0.84), about 2.13.
        if (_currentHeight <= 0f && _heightVelocity <= 0f && _bounceCount < _maxBounceCount)
        {
            _currentHeight = 0f;

            float verticalSpeed = Mathf.Abs(_heightVelocity);

            float energyLoss = 1f - (_bounceCount * _energyLossPerBounce);

            float newVelocity = verticalSpeed * _elasticity * energyLoss;

            newVelocity *= _bounceCurve.Evaluate(_bounceCount / _maxBounceCount);

            // Too weak a rebound zeroes height velocity so the piece rests. Each real bounce also
            // scales planar speed by 80–95% by default, and only the server fires the animations.
            if (newVelocity >= _minBounceVelocity)
            {
                _heightVelocity = newVelocity;

                _bounceCount++;

                _currentVelocity *= Random.Range(_bounceSpeedVariationMin, _bounceSpeedVariationMax);

                if (NetworkServer.active)
                {
                    OnBottomBounce();
                }
            }
            else
            {
                _heightVelocity = 0f;
            }
        }

        ApplyCurrentHeight();
    }

    /// <summary>
    /// Clamps negative height, which occurs on landings without a bounce, and mirrors it onto the
    /// height transform's local y.
    /// </summary>
    private void ApplyCurrentHeight()
    {
        if (_heightTransform == null) return;

        if (_currentHeight < 0f)
        {
            _currentHeight = 0f;
        }

        _heightTransform.localPosition = new Vector3(0.00f, _currentHeight, 0.00f);
    }

    /// <summary>
    /// Player bounces are checked only while the piece is at most 1 above the ground.
    /// </summary>
    protected virtual void UpdateRotationAndMovement(float deltaTime)
    {
        if (IsGrounded)
        {
            UpdateGroundPhysics(deltaTime);
        }
        else
        {
            UpdateAirPhysics(deltaTime);
        }

        ApplyMovementAndRotation(deltaTime);

        if (_currentHeight <= 1)
        {
            CheckAndBounceOffPlayers();
        }
    }

    /// <summary>
    /// Friction removes a fixed amount of speed per second rather than a fraction: at 5, a speed of
    /// 6.98 stops in about 1.4 s. Snapping to zero avoids overshooting into reverse.
    /// </summary>
    private void UpdateGroundPhysics(float deltaTime)
    {
        float frictionForce = _groundFrictionCoeff * deltaTime;
        if (_currentVelocity.magnitude > frictionForce)
        {
            _currentVelocity -= (_currentVelocity.normalized * frictionForce);
        }
        else
        {
            _currentVelocity = Vector2.zero;
        }
    }

    /// <summary>
    /// Drag grows with the square of speed: at speed 7 with coefficient 0.05, it removes about 2.45
    /// per second.
    /// </summary>
    private void UpdateAirPhysics(float deltaTime)
    {
        if (_currentVelocity.magnitude > 0)
        {
            Vector2 resistive = -_currentVelocity.normalized * (_airResistance * _currentVelocity.sqrMagnitude);
            _currentVelocity += resistive * deltaTime;
        }
    }

    /// <summary>
    /// Position moves only above the stop threshold. The bounds bounce runs first, and the final
    /// clamp keeps the piece inside WorldBound if it is still outside.
    /// </summary>
    private void ApplyMovementAndRotation(float deltaTime)
    {
        if (_currentVelocity.magnitude > _movementStopThreshold)
        {
            transform.position = transform.position + (Vector3)(_currentVelocity * deltaTime);
            CheckAndBounceOffWorldBounds();
            if (!WorldBound.IsIn(transform.position))
            {
                transform.position = WorldBound.Clamp(transform.position);
            }
        }

        // PhysicsBased spins only while moving; ToMovementDirection runs every frame so it can
        // reset to upright on the ground.
        switch (_rotationMode)
        {
            case RotationMode.PhysicsBased when _currentVelocity.magnitude > _movementStopThreshold &&
                                                _rotationTransform != null:
                PhysicsBasedRotation(deltaTime);
                break;
            case RotationMode.ToMovementDirection when _rotationTransform != null:
                ToMovementDirectionRotation(deltaTime);
                break;
        }
    }

    /// <summary>
    /// Rolls like a wheel of _objectRadius: angular speed is speed / radius in radians, for example
    /// 1.1 / 0.11 = 10 rad/s ≈ 573°/s. Rightward motion turns clockwise. Mathf.Sign gives 1 for
    /// zero, so purely vertical motion turns the same way, and a flipped scale mirrors it.
    /// </summary>
    private void PhysicsBasedRotation(float deltaTime)
    {
        if (_currentVelocity.magnitude > _movementStopThreshold && _rotationTransform != null)
        {
            float speed = _currentVelocity.magnitude;

            float dotResult = Vector3.Dot(_currentVelocity.normalized, Vector3.right);

            float rotationAmount = (speed / _objectRadius) * -Mathf.Sign(dotResult) * Mathf.Rad2Deg * deltaTime;
            _rotationTransform.Rotate(0, 0, _isFlipped ? -rotationAmount : rotationAmount);
        }
    }

    /// <summary>
    /// Tilts by the climb angle: atan2 of height velocity over planar speed, scaled so 90° maps to
    /// _maxRotateDegrees. For example, height velocity 5 and planar speed 5 give 45°, scaled to
    /// 22.5°. Leftward motion and a flipped scale mirror the tilt.
    /// </summary>
    private void ToMovementDirectionRotation(float deltaTime)
    {
        if (_rotationTransform != null)
        {
            if (IsGrounded)
            {
                _rotationTransform.rotation = Quaternion.Euler(0, 0, 0);
                return;
            }

            Vector2 horizontalVelocity = new Vector2(_currentVelocity.x, _currentVelocity.y);

            float horizontalSpeed = horizontalVelocity.magnitude;

            float verticalSpeed = _heightVelocity;

            if (horizontalSpeed > _movementStopThreshold || Mathf.Abs(verticalSpeed) > _movementStopThreshold)
            {
                float pitchAngle = Mathf.Atan2(verticalSpeed, horizontalSpeed) * Mathf.Rad2Deg;

                pitchAngle *= _maxRotateDegrees / 90f;

                if (_currentVelocity.x < 0)
                {
                    pitchAngle = -pitchAngle;
                }

                _rotationTransform.rotation = Quaternion.Euler(0, 0, _isFlipped ? -pitchAngle : pitchAngle);
            }
        }
    }

    /// <summary>
    /// Reflects off the first nearby player the piece is heading toward. That player must be within
    /// _objectRadius + 0.45, the piece must move at least twice the stop threshold, and its
    /// direction must be within about 45.6° of the player (dot above 0.7). A 0.2 s cooldown stops
    /// repeated reflections while still overlapping.
    /// </summary>
    private void CheckAndBounceOffPlayers()
    {
        if (Time.time - _lastPlayerCollisionTime < PlayerCollisionCooldown)
        {
            return;
        }

        foreach (var player in PlayerManager.GetAvailablePlayers())
        {
            if (player == null)
            {
                continue;
            }

            Vector3 playerPos = player.transform.position;
            Vector3 bossPiecePos = transform.position;

            float distance = Vector2.Distance(new Vector2(bossPiecePos.x, bossPiecePos.y),
                new Vector2(playerPos.x, playerPos.y));

            float minDistance = _objectRadius + 0.45f;

            if (distance <= minDistance)
            {
                Vector2 collisionNormal = (new Vector2(bossPiecePos.x, bossPiecePos.y) -
                                           new Vector2(playerPos.x, playerPos.y)).normalized;

                Vector2 currentVel = new Vector2(_currentVelocity.x, _currentVelocity.y);

                if (currentVel.magnitude >= _movementStopThreshold * 2 &&
                    Vector2.Dot(currentVel.normalized, -collisionNormal) > 0.7f)
                {
                    Vector2 reflectedVel = Vector2.Reflect(currentVel, collisionNormal);

                    // The new velocity is the reflected velocity scaled by elasticity.
                    _currentVelocity = reflectedVel * _elasticity;

                    // A grounded piece gets a small hop of 20% of its new speed, so the hit shows
                    // in height too; an existing larger upward speed is kept.
                    if (IsGrounded)
                    {
                        _heightVelocity = Mathf.Max(_heightVelocity, _currentVelocity.magnitude * 0.2f);
                    }

                    _lastPlayerCollisionTime = Time.time;

                    break;
                }
            }
        }
    }

    /// <summary>
    /// Treats the WorldBound collider's bounding box, inset by _objectRadius, as walls: each axis
    /// crossing is pushed back inside and that velocity component reverses with elasticity. At most
    /// one side per axis is handled per call.
    /// </summary>
    private void CheckAndBounceOffWorldBounds()
    {
        Bounds bounds = WorldBound.Collider2D.bounds;

        Vector3 pos = transform.position;

        bool bounced = false;

        if (pos.x - _objectRadius < bounds.min.x)
        {
            pos.x = bounds.min.x + _objectRadius;
            _currentVelocity.x = -_currentVelocity.x * _elasticity;
            bounced = true;
        }
        else if (pos.x + _objectRadius > bounds.max.x)
        {
            pos.x = bounds.max.x - _objectRadius;
            _currentVelocity.x = -_currentVelocity.x * _elasticity;
            bounced = true;
        }

        if (pos.y - _objectRadius < bounds.min.y)
        {
            pos.y = bounds.min.y + _objectRadius;
            _currentVelocity.y = -_currentVelocity.y * _elasticity;
            bounced = true;
        }
        else if (pos.y + _objectRadius > bounds.max.y)
        {
            pos.y = bounds.max.y - _objectRadius;
            _currentVelocity.y = -_currentVelocity.y * _elasticity;
            bounced = true;
        }

        if (bounced)
        {
            transform.position = pos;

            if (IsGrounded)
            {
                _heightVelocity = Mathf.Max(_heightVelocity, _currentVelocity.magnitude * 0.2f);
            }

            if (NetworkServer.active)
            {
                OnWallBounce();
            }
        }
    }

    /// <summary>
    /// Public reflection for surfaces handled outside this class; normal should be unit length,
    /// since Vector2.Reflect assumes it.
    /// </summary>
    public void Bounce(Vector2 normal)
    {
        Vector2 currentVel = new Vector2(_currentVelocity.x, _currentVelocity.y);

        Vector2 reflectedVel = Vector2.Reflect(currentVel, normal);

        // Same reflection as the player bounce. The 0.01 nudge then pushes the piece out of the
        // surface.
        _currentVelocity = reflectedVel * _elasticity;

        transform.position += (Vector3)(normal * 0.01f);

        if (IsGrounded)
        {
            _heightVelocity = Mathf.Max(_heightVelocity, _currentVelocity.magnitude * 0.2f);
        }

        if (NetworkServer.active)
        {
            OnWallBounce();
        }
    }

    /// <summary>
    /// Once this stops the knockback, Update skips physics until the next launch; zeroing leftovers
    /// keeps a later launch from inheriting residual speed.
    /// </summary>
    protected virtual void CheckPhysicsTermination()
    {
        if (IsMovementStopped && IsHeightStopped && IsGrounded)
        {
            _isKnockedBack = false;

            _currentVelocity = Vector2.zero;

            _heightVelocity = 0f;

            ApplyCurrentHeight();

            if (_rotationMode == RotationMode.ToMovementDirection && _rotationTransform != null)
            {
                _rotationTransform.rotation = Quaternion.Euler(0, 0, 0);
            }
        }
    }

    /// <summary>
    /// Client RPC that sets height directly without touching velocities or the knockback flag.
    /// </summary>
    [ClientRpc]
    public void SetHeightInfo(float height)
    {
        _currentHeight = height;
        ApplyCurrentHeight();
    }

    /// <summary>
    /// A negative x scale marks the piece as mirrored, which both rotation modes use to flip their
    /// angle.
    /// </summary>
    [ClientRpc]
    public void SetScale(Vector3 scale)
    {
        _isFlipped = scale.x < 0;
        transform.localScale = scale;
    }

    /// <summary>
    /// Builds a 3D frame where y is height and z is planar y, takes the direction from the
    /// explosion to the piece, and splits explosionForce into a planar part and an upward part. For
    /// example, a piece directly above the blast point gets all of it as upward force and no planar
    /// force.
    /// </summary>
    public void SetInitialExplosion(Vector3 explosionPoint, float explosionHeight, float explosionForce)
    {
        Vector3 explosionCenter = new Vector3(explosionPoint.x, explosionHeight, explosionPoint.y);

        Vector3 pieceCenter = new Vector3(transform.position.x, _currentHeight, transform.position.y);

        Vector3 explosionDirection = (pieceCenter - explosionCenter).normalized;

        float force = explosionForce * new Vector2(explosionDirection.x, explosionDirection.z).magnitude;
        float upForce = explosionForce * explosionDirection.y;


        var finalDir = new Vector3(explosionDirection.x, explosionDirection.z, 0.0f).normalized;
       foreach (var piece in PieceAnimations)
       {
           // A zero planar direction would give the animations no direction, so they get
           // Vector3.down instead; the knockback itself keeps the zero direction.
           var curDir = finalDir == Vector3.zero ? Vector3.down : finalDir;
           piece.OnExplosion(explosionPoint + Vector3.up * explosionHeight, curDir);
       }
       
       ApplyVelocityKnockBack(transform.position, finalDir, force, upForce);
    }

    /// <summary>
    /// The Unity null check covers a destroyed object, and the pool check stops a piece from being
    /// released twice.
    /// </summary>
    public void Remove()
    {
        if (this == null || PoolManager.IsPooled(gameObject))
        {
            return;
        }

        NetworkPoolManager.Release(gameObject);
    }

    /// <summary>
    /// Pooled objects keep old state, so every field the simulation reads is reset before
    /// registering.
    /// </summary>
    public void OnSpawned()
    {
        _isKnockedBack = false;

        _currentVelocity = Vector2.zero;

        _heightVelocity = 0f;

        _currentHeight = 0f;

        _bounceCount = 0;

        ApplyCurrentHeight();

        transform.localScale = Vector3.one;

        BossPieceManager.Register(this);
    }

    public void OnDespawned()
    {
        BossPieceManager.Unregister(this);
    }

    [Serializable]
    public enum RotationMode
    {
        None = 0,
        ToMovementDirection = 1,
        PhysicsBased = 2,
    }
}
