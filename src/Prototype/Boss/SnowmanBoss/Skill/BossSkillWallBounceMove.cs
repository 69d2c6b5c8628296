/*
 * Runs the snowman boss's rolling attack. After an animation trigger it picks a start direction
 * turned off the nearest world edge, pulls the boss back inside the padded bounds if needed, then
 * moves it in a straight line every fixed step for as long as the moveSpeed curve lasts, damaging
 * targets within radius and reflecting off edges. During the roll the rigidbody is kinematic and
 * RigidBodyMove is off, and both are restored afterwards. Sounds go to clients through ClientRpc
 * calls, the looping roll sound is stopped after the roll and again in StopSkill and OnDestroy,
 * and a spareTime wait ends the skill.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using VUtils;

namespace Prototype.Boss.SnowmanBoss.Skill
{
    public class BossSkillWallBounceMove : BossSkill<SnowmanBoss>
    {
        /// <summary>
        /// Maps elapsed seconds to speed, and the last key's time sets the roll length; the default
        /// goes from 5 down to 0 over 6 seconds.
        /// </summary>
        [SerializeField] private AnimationCurve moveSpeed = AnimationCurve.Linear(0, 5, 6, 0);
        /// <summary>
        /// Inside the bounds, a bounce happens once the centre is this close to an edge and heading
        /// toward it.
        /// </summary>
        [SerializeField] private float boundDistance = 0.6f;
        [SerializeField] private float startAngleOffsetDeg = 15f;
        /// <summary>
        /// The sum of this padding and radius is the inset used for every out-of-bounds test and
        /// snap-back.
        /// </summary>
        [SerializeField] private float outOfBoundsPadding = 0.25f;
        [SerializeField] private float spareTime = 2f;
        [SerializeField] private float radius = 1f;
        [SerializeField] private Transform centerTransform;
        /// <summary>
        /// Set by RpcRollSound on each client so that RpcStopRollSound can stop the same loop.
        /// </summary>
        SoundObject _rollSoundObject;

        void OnDrawGizmosSelected()
        {
            if (centerTransform == null)
                return;

            Gizmos.color = Color.red;
            Gizmos.DrawWireSphere(centerTransform.position, radius);
        }
        
        private void Awake()
        {
        }

        protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
        {
            BossAnimator.SetBool(AnimatorHash.IsRolling, true);
            // The rolling flag is set first, and no movement or sound starts until the trigger
            // wait completes.
            await Boss.animationTrigger.WaitTriggerAsync(3, cancellationToken);
            RpcRollSound();
            Vector2 center = BossBase.CurrentEntity.CenterPos;
            Vector2? nearestEdgePoint = null;
            float minSqr = float.PositiveInfinity;
            // Uses <=, so when two edges are equally close the later one wins.
            foreach (var (seg, _) in WorldBound.GetEdges(0))
            {
                Vector2 closest = seg.ClosestPoint(center);
                float sqr = (closest - center).sqrMagnitude;
                if (sqr <= minSqr)
                {
                    minSqr = sqr;
                    nearestEdgePoint = closest;
                }
            }

            Vector2 startDir;
            if (nearestEdgePoint.HasValue)
            {
                Vector2 toTarget = (nearestEdgePoint.Value - center);
                Vector2 normalized = toTarget.normalized;

                // When the centre lies exactly on an edge, the direction is zero and a random one
                // is used.
                if (normalized == Vector2.zero)
                {
                    float randomAngle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    normalized = new Vector2(Mathf.Cos(randomAngle), Mathf.Sin(randomAngle));
                }

                float offsetRad = startAngleOffsetDeg * Mathf.Deg2Rad;
                float cos = Mathf.Cos(offsetRad);
                float sin = Mathf.Sin(offsetRad);
                // A counter-clockwise 2D rotation: with the edge straight to the right (1, 0) and
                // a 15 degree offset, the result is about (0.966, 0.259).
                toTarget = new Vector2(
                    normalized.x * cos - normalized.y * sin,
                    normalized.x * sin + normalized.y * cos
                );
                startDir = toTarget.normalized;
            }
            else
            {
                // With no edges at all, the skill's Direction is used, with a random fallback when
                // that is zero.
                startDir = Direction;
                if (startDir == Vector2.zero)
                {
                    float randomAngle = UnityEngine.Random.Range(0f, 360f) * Mathf.Deg2Rad;
                    startDir = new Vector2(Mathf.Cos(randomAngle), Mathf.Sin(randomAngle));
                }

                startDir = startDir.normalized;
            }
            try
            {
                Vector2 spawnCenter = BossBase.CurrentEntity.CenterPos;

                // When the centre is outside the inset, the transform is moved so the centre lands
                // on the nearest inset point while keeping its offset: a centre at (10.5, 0) with
                // the transform at (10, 0) and an inset point at (9, 0) puts the transform at
                // (8.5, 0).
                if (!WorldBound.IsIn(spawnCenter,outOfBoundsPadding+radius))
                {
                    Vector2 nearestSpawnPoint = WorldBound.FindClosestEdgePoint(spawnCenter, outOfBoundsPadding + radius);
                    Vector2 bossPos = BossBase.transform.position;
                    Vector2 currentOffset = spawnCenter - bossPos;

                    Vector3 newBossPos = new Vector3(
                        nearestSpawnPoint.x - currentOffset.x,
                        nearestSpawnPoint.y - currentOffset.y,
                        BossBase.transform.position.z
                    );

                    BossMove.StopMove();
                    BossBase.transform.position = newBossPos;

                    Vector2 boundPoint = WorldBound.FindClosestEdgePoint(spawnCenter, outOfBoundsPadding + radius);
                    Vector2 normal = (spawnCenter - boundPoint).normalized;
                    // Reflect gives the same result for either sign of the normal, so it does not
                    // matter that this one points outward from the pre-move centre.
                    Vector2 reflectedDir = Vector2.Reflect(startDir, normal).normalized;


                    // A zero reflection falls back to reversing the direction.
                    startDir = (reflectedDir == Vector2.zero) ? -startDir : reflectedDir;
                }
            }
            catch (System.Exception)
            {
            }

            float startTime = Time.time;
            // The curve needs at least one key, because the last key sets the duration.
            float duration = moveSpeed.keys[^1].time;
            BossMove.StopMove();
            Rigidbody2D rb = Boss.GetComponent<Rigidbody2D>();
            RigidbodyType2D originalBodyType = rb.bodyType;
            // Physics is kept from moving the body while the position is set directly; the
            // original body type is restored after the loop.
            rb.bodyType = RigidbodyType2D.Kinematic;
            rb.linearVelocity = Vector2.zero;

            RigidBodyMove rigidBodyMove = Boss.GetComponent<RigidBodyMove>();
            bool wasRigidBodyMoveEnabled = rigidBodyMove.enabled;
            rigidBodyMove.enabled = false;
            BossAnimator.SetBool(BossMove.IsMove, true);

            float bounceCooldown = 0f;

            try
            {
                while (Time.time - startTime < duration && !cancellationToken.IsCancellationRequested)
                {
                    float elapsed = Time.time - startTime;
                    float currentSpeed = moveSpeed.Evaluate(elapsed);
                    Boss.BossWatch.SetWatchDir(startDir);
                    // After the first yield this runs in the fixed step, so Time.deltaTime is the
                    // fixed step: a speed of 5 with a 0.02 s step moves the boss 0.1 units.
                    BossBase.transform.position += (Vector3)(startDir.normalized * (currentSpeed * Time.deltaTime));
                    BossMove.SetMoveSpeed(currentSpeed);

                    Vector2 hitCenter = BossBase.CurrentEntity.CenterPos;

                    // Hits every target in range on every step it stays in range, and the using
                    // block disposes the hit collection afterwards.
                    using (BossBase.CurrentEntity.GetAttackTargetsInRange(Boss.CurrentEntity.AttackTargets, radius, out var hits))
                    {
                        foreach (var hit in hits)
                        {
                            Vector2 direction = hitCenter - hit.CenterPos;
                            var evt = GetAttackEvent(direction, 1);
                            evt.SetStrength(Data.KnockBackPower);
                            hit.TakeDamage(evt.Build());
                        }
                    }

                    // After a bounce, edge checks pause for 0.06 s so the boss can leave the edge
                    // zone without reflecting again at once.
                    if (bounceCooldown > 0f)
                    {
                        bounceCooldown -= Time.deltaTime;
                    }
                    else
                    {
                        if (!WorldBound.IsIn(hitCenter, outOfBoundsPadding + radius))
                        {
                            Vector2 nearestPoint = WorldBound.FindClosestEdgePoint(hitCenter, outOfBoundsPadding + radius);
                            Vector2 bossPos = BossBase.transform.position;
                            Vector2 currentOffset = hitCenter - bossPos;

                            Vector3 newBossPos = new Vector3(
                                nearestPoint.x - currentOffset.x,
                                nearestPoint.y - currentOffset.y,
                                BossBase.transform.position.z
                            );

                            BossBase.transform.position = newBossPos;

                            // The normal is taken against the real edge with no inset, while the
                            // snap above uses the padded inset.
                            Vector2 closestBoundary = WorldBound.FindClosestEdgePoint(hitCenter, 0f);
                            Vector2 normal = (hitCenter - closestBoundary).normalized;
                            Vector2 reflectedDir = Vector2.Reflect(startDir, normal).normalized;

                            // A move parallel to the wall reflects to itself, so it is not counted
                            // as a bounce and plays no effect.
                            bool directionChanged = Vector2.Distance(reflectedDir, startDir.normalized) > 0.01f;

                            if (directionChanged)
                            {
                                startDir = (reflectedDir == Vector2.zero) ? -startDir : reflectedDir;

                                Boss.BossAnimator.SetTrigger(AnimatorHash.TriggerWallBounce);
                                RpcPlayWallBounceSound();

                                bounceCooldown = 0.06f;
                            }
                        }
                        else
                        {
                            Vector2 closestPoint = WorldBound.FindClosestEdgePoint(hitCenter, 0f);

                            // Bounces only when moving toward the edge: with the edge point at (0,
                            // 0), the centre at (0, 0.4) and direction (0.6, -0.8), the dot
                            // product is -0.32 and the new direction is (0.6, 0.8).
                            if (Vector2.Distance(hitCenter, closestPoint) <= boundDistance &&
                                Vector2.Dot(startDir, hitCenter - closestPoint) < 0f)
                            {
                                Vector2 normal = (hitCenter - closestPoint).normalized;
                                Vector2 reflectedDir = Vector2.Reflect(startDir, normal).normalized;

                                bool directionChanged = Vector2.Distance(reflectedDir, startDir.normalized) > 0.01f;

                                if (directionChanged)
                                {
                                    startDir = (reflectedDir == Vector2.zero) ? -startDir : reflectedDir;

                                    Boss.BossAnimator.SetTrigger(AnimatorHash.TriggerWallBounce);

                                    RpcPlayWallBounceSound();

                                    bounceCooldown = 0.06f;
                                }
                            }
                        }
                    }

                    // Cancellation during the yield is caught below, so the restore steps after
                    // the loop still run.
                    await UniTask.Yield(PlayerLoopTiming.FixedUpdate, cancellationToken);
                }
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception e)
            {
            }

            // Puts back the body type and controller state that were saved before the loop.
            rb.bodyType = originalBodyType;
            rigidBodyMove.enabled = wasRigidBodyMoveEnabled;

            BossMove.StopMove();
            
            RpcStopRollSound();
            BossAnimator.SetBool(BossMove.IsMove, false);
            BossAnimator.SetBool(AnimatorHash.IsRolling, false);
            BossAnimator.ResetTrigger(AnimatorHash.TriggerWallBounce);

            // If the token is cancelled during this delay, the delay throws and the StopSkill call
            // below is not reached from here.
            await UniTask.Delay(System.TimeSpan.FromSeconds(spareTime), DelayType.DeltaTime,
                PlayerLoopTiming.FixedUpdate, cancellationToken);

            StopSkill();
        }


        public override bool Weaved() => true;

        [ClientRpc]
        void RpcPlayWallBounceSound()
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Snowman_SnowballBreak,
                Position = BossBase.transform.position,
                Volume = 1f,
                MinDistance = 4f,
                MaxDistance = 30f,
            });
        }
        [ClientRpc]
        void RpcRollSound()
        {
            // The loop follows the boss transform, and the handle is kept on each client for
            // stopping later.
            _rollSoundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Snowman_SnowballLoop,
                Position = BossBase.transform.position,
                Volume = 1f,
                MinDistance = 4f,
                MaxDistance = 12f,
                Loop = true,
                IsFollowTarget = true,
                FollowTarget = BossBase.transform,
            });
        }
        
        [ClientRpc]
        void RpcStopRollSound()
        {
            _rollSoundObject?.StopSound(true, 0.5f);
            // Clearing the handle turns later stop calls, such as the one in StopSkill after a
            // finished roll, into no-ops.
            _rollSoundObject = null;
        }

        public override void StopSkill()
        {
            RpcStopRollSound();
            base.StopSkill();
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Stops the roll loop when the component is destroyed in the middle of a roll.
            RpcStopRollSound();
        }
    }
}
