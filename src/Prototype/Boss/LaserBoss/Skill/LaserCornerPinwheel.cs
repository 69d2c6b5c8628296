/*
 * Runs a boss attack in which several boss parts fly to randomly chosen arena corners, and each
 * part fires a laser that turns around it while the rotation speeds up. Skill draws distinct
 * corner indices and broadcasts them through RpcSetState. On each client, RpcSetState maps the
 * corners to parts and records where those parts started. LaserRpcSkill then reads that shared
 * state: it moves the parts out, warns and fires one laser at a time, spins all of them for
 * duration seconds, turns them off and moves the parts back. If RpcSetState has not first stored
 * cornerCount indices and the parts, LaserRpcSkill logs an error and stops the skill.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;

#nullable enable
namespace Prototype.Boss.LaserBoss.Skill
{
    public sealed class LaserCornerPinwheel : LaserBossSkill
    {
        [SerializeField] private LaserOrigin laserOriginPrefab;
        [SerializeField] private float duration = 6f;
        [SerializeField] private float padding = 0.5f;
        /// <summary>
        /// Number of corners used. The draw in Skill takes at most 4, and every per-corner array is
        /// sized by this value.
        /// </summary>
        [SerializeField] private int cornerCount = 4;
        [SerializeField] private float moveSpeedMultiplier = 2f;
        [SerializeField] private float partMoveDuration = 1f;
        [SerializeField] private GameObject customRenderer;
        /// <summary>
        /// Filled by RpcSetState and read by LaserRpcSkill. Index i in each of these arrays belongs
        /// to the same corner and part.
        /// </summary>
        private int[]? _selectedIndices;
        private LaserBossPart[]? _assignedParts;
        private Vector3[]? _originalPartPositions;
        private Quaternion[]? _originalPartRotations;
        /// <summary>
        /// Added to every aim angle, so each laser starts 40 degrees clockwise of the line to the
        /// arena center, before the part's own AngleOffset.
        /// </summary>
        private const float BaseAngleOffset = -40f;
        /// <summary>
        /// Degrees per second at a speed multiplier of 1, so the spin adds 110 degrees over the
        /// whole duration. With duration 6 that is about 18.3 degrees per second.
        /// </summary>
        private float RotateSpeed => 110f / duration;
        private void Awake()
        {
        }

        protected override UniTask Skill(CancellationToken cancellationToken)
        {
            // Drawing without replacement keeps the corners distinct. For example, if Range(0, 4)
            // returns 2, corner 2 is taken and the pool shrinks to {0, 1, 3}.
            var selectedIndices = new int[cornerCount];
            var availableIndices = new List<int> { 0, 1, 2, 3 };

            // The i < 4 bound stops the draw once all four corners are used. With cornerCount
            // above 4, the remaining entries stay 0.
            for (int i = 0; i < cornerCount && i < 4; i++)
            {
                int randomIndex = UnityEngine.Random.Range(0, availableIndices.Count);
                selectedIndices[i] = availableIndices[randomIndex];
                availableIndices.RemoveAt(randomIndex);
            }

            // Sent as a ClientRpc before base.Skill is invoked, so every client gets the same
            // random choice.
            RpcSetState(selectedIndices);
            return base.Skill(cancellationToken);
        }
        
        [ClientRpc]
        private void RpcSetState(int[]? selectedIndices)
        {
            _selectedIndices = selectedIndices;
            var corners = new Vector2[4];
            WorldBound.GetVertices(0f, corners);
            Vector2 arenaCenter = WorldBound.Center;
            
            // Pulls each corner padding units toward the center along its diagonal. With center
            // (0,0), corner (10,10) and padding 0.5, the corner becomes about (9.65, 9.65).
            for (var i = 0; i < 4; i++)
            {
                var normalizedDirection = (corners[i] - arenaCenter).normalized;
                corners[i] -= normalizedDirection * padding;
            }
            
            var targetPositions = new Vector2[cornerCount];
            for (var i = 0; i < cornerCount; i++)
            {
                targetPositions[i] = corners[selectedIndices[i]];
            }
            
            // The returned parts are used index for index with targetPositions, so part i is the
            // one sent to target i.
            _assignedParts = Boss.lazerBossPartController.GetClosestParts(targetPositions);
            _originalPartPositions = new Vector3[cornerCount];
            _originalPartRotations = new Quaternion[cornerCount];
            // Start poses are saved here so LaserRpcSkill can return each part after the attack.
            for (int i = 0; i < cornerCount; i++)
            {
                _originalPartPositions[i] = _assignedParts[i].transform.position;
                _originalPartRotations[i] = _assignedParts[i].transform.rotation;
            }
        }

        protected override async UniTask LaserRpcSkill(CancellationToken cancellationToken)
        {
            // Stops the skill if RpcSetState has not run on this client, or ran with a different
            // cornerCount, before the attack begins.
            if (_selectedIndices == null || _selectedIndices.Length != cornerCount || _assignedParts == null)
            {
                Debug.LogError("Selected indices or assigned parts not set properly.");
                StopSkill();
                return;
            }

            Boss.animator.SetBool(AnimatorHash.IsUnitAttacking, true);
            // Parts only start moving once the animator has entered a state tagged UnitAttack on
            // layer 0.
            await Boss.stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.UnitAttack, 0, cancellationToken);

            // Same inset corners as in RpcSetState, recomputed here because only the indices were
            // stored.
            var corners = new Vector2[4];
            WorldBound.GetVertices(0f, corners);
            Vector2 arenaCenter = WorldBound.Center;
            for (var i = 0; i < 4; i++)
            {
                var normalizedDirection = (corners[i] - arenaCenter).normalized;
                corners[i] -= normalizedDirection * padding;
            }
            

            var targetPositions = new Vector2[cornerCount];
            for (var i = 0; i < cornerCount; i++)
            {
                targetPositions[i] = corners[_selectedIndices[i]];
            }
            
            var handles = new LaserHandle[cornerCount];
            var tasks = new List<UniTask>();
            for (var i = 0; i < cornerCount; i++)
            {
                // Each part is turned 180 degrees from the angle its laser will use. The laser
                // angle is the direction to the center plus the base and per-part offsets. For
                // example, from the corner (9.65, 9.65) the center lies at -135 degrees, so the
                // laser aims at -175 and the part at 5, before AngleOffset.
                var dirToCenter = (arenaCenter - targetPositions[i]).normalized;
                float targetAngle = Mathf.Atan2(dirToCenter.y, dirToCenter.x) * Mathf.Rad2Deg + BaseAngleOffset + _assignedParts[i].AngleOffset;
                Quaternion targetRotation = Quaternion.Euler(0f, 0f, targetAngle + 180f);
                tasks.Add(MovePartToCorner(_assignedParts[i], targetPositions[i], targetRotation, cancellationToken));
            }
            // All parts move at once, and lasers are only spawned after every move has finished,
            // which takes partMoveDuration.
            await UniTask.WhenAll(tasks);

            for (var i = 0; i < cornerCount; i++)
            {
                // Each origin is taken from the pool under its part's transform. The handles are
                // disposed in the finally below.
                handles[i] = new LaserHandle(
                    PoolManager.Get(laserOriginPrefab, _assignedParts[i].transform),
                    Boss.CurrentEntity,
                    1f,
                    1f
                );
            }

            try
            {
                for (var i = 0; i < cornerCount; i++)
                {
                    var originTransform = handles[i].Origin.transform;
                    // Unparented so the origin keeps only the world position and angle written
                    // here and in the spin loop, not the part's rotation.
                    originTransform.SetParent(null);
                    originTransform.position = _assignedParts[i].transform.position;
                    var dirToCenter = (arenaCenter - (Vector2)_assignedParts[i].transform.position).normalized;
                    float alignedAngle = Mathf.Atan2(dirToCenter.y, dirToCenter.x) * Mathf.Rad2Deg + BaseAngleOffset + _assignedParts[i].AngleOffset;
                    originTransform.rotation = Quaternion.Euler(0f, 0f, alignedAngle);

                    // Each warning is awaited before the next laser is placed, so the lasers warn
                    // in turn. Each laser starts turning on without waiting for the rest.
                    await handles[i].WarningAsync(cancellationToken);
                    handles[i].TurnOnAsync(cancellationToken).Forget();
                }

                var elapsedTime = 0f;
                var accumulatedRotation = 0f;
                // Each frame, accumulatedRotation grows by RotateSpeed times the multiplier from
                // CalculateAcceleratedSpeed. It is added to every laser's aim, so all lasers turn
                // together.
                while (elapsedTime < duration)
                {
                    // A cancel throws here. The finally still disposes the handles, but the return
                    // move after it does not run.
                    cancellationToken.ThrowIfCancellationRequested();

                    var deltaTime = Time.deltaTime;
                    elapsedTime += deltaTime;
                    var speedMultiplier = CalculateAcceleratedSpeed(elapsedTime, duration, 0.5f);
                    accumulatedRotation += RotateSpeed * speedMultiplier * deltaTime;

                    for (var i = 0; i < cornerCount; i++)
                    {
                        // Parts stay put during the spin, so the direction to the center is
                        // constant and only accumulatedRotation changes the angle. The origin is
                        // kept on the part, and the part stays 180 degrees from its laser.
                        Vector2 currentPosition = _assignedParts[i].transform.position;
                        Vector2 normalizedDir = (arenaCenter - currentPosition).normalized;
                        float alignAngle = Mathf.Atan2(normalizedDir.y, normalizedDir.x) * Mathf.Rad2Deg + BaseAngleOffset + accumulatedRotation + _assignedParts[i].AngleOffset;
                        _assignedParts[i].transform.rotation = Quaternion.Euler(0f, 0f, alignAngle + 180f);

                        var originTransform = handles[i].Origin.transform;
                        originTransform.position = currentPosition;
                        originTransform.rotation = Quaternion.Euler(0f, 0f, alignAngle);
                    }

                    await UniTask.Yield(cancellationToken);
                }

                // All lasers turn off together, and the handles are released only after every
                // turn-off finishes.
                var offTasks = new List<UniTask>();
                for (var i = 0; i < cornerCount; i++)
                {
                    offTasks.Add(handles[i].TurnOffAsync());
                }
                await UniTask.WhenAll(offTasks);
            }
            finally
            {
                for (var i = 0; i < cornerCount; i++)
                {
                    handles[i].Dispose();
                }
            }
            
            if (_originalPartPositions != null && _originalPartRotations != null)
            {
                var moveBackTasks = new List<UniTask>();
                for (var i = 0; i < cornerCount; i++)
                {
                    // forceCCW makes each part rotate back by increasing angle instead of taking
                    // the shortest turn.
                    moveBackTasks.Add(MovePartToCorner(_assignedParts[i], _originalPartPositions[i], _originalPartRotations[i], cancellationToken, true));
                }
                await UniTask.WhenAll(moveBackTasks);

                for (var i = 0; i < cornerCount; i++)
                {
                    _assignedParts[i].transform.rotation = _originalPartRotations[i];
                }
            }
            

            // Only the server ends the skill; clients just finish their local playback.
            if (NetworkServer.active)
                StopSkill();
        }

        public override void StopSkill()
        {
            base.StopSkill();
            customRenderer.SetActive(false);
        }

        /// <summary>
        /// Moves and turns a part over partMoveDuration, then snaps it to the exact target. The
        /// snap is needed because the last frame's t can pass 1 and the Lerp and Slerp calls clamp
        /// it. A partMoveDuration of 0 or less skips the loop and only snaps.
        /// </summary>
        private async UniTask MovePartToCorner(LaserBossPart part, Vector2 targetPosition, Quaternion targetRotation, CancellationToken cancellationToken, bool forceCCW = false)
        {
            Transform partTransform = part.transform;
            var startPosition = partTransform.position;
            var startRotation = partTransform.rotation;
            
            var startAngle = startRotation.eulerAngles.z;
            var targetAngle = targetRotation.eulerAngles.z;
            if (forceCCW)
            {
                // Unwraps the target so it is never below the start. Start 350 and target 10
                // become 350 to 370, a 20 degree turn through 360. Start 10 and target 350 stay as
                // they are, a 340 degree turn.
                while (targetAngle < startAngle)
                {
                    targetAngle += 360f;
                }
            }
            var elapsedTime = 0f;
            
            while (elapsedTime < partMoveDuration)
            {
                cancellationToken.ThrowIfCancellationRequested();
                elapsedTime += Time.deltaTime;
                var t = elapsedTime / partMoveDuration;

                // Lerping as Vector2 drops z, so the part ends up at z 0.
                partTransform.position = Vector2.Lerp(startPosition, targetPosition, t);
                if (forceCCW)
                {
                    // Lerping raw Euler angles follows the unwrapped range, whereas Slerp would
                    // take the shortest arc.
                    var currentAngle = Mathf.Lerp(startAngle, targetAngle, t);
                    partTransform.rotation = Quaternion.Euler(0f, 0f, currentAngle);
                }
                else
                {
                    partTransform.rotation = Quaternion.Slerp(startRotation, targetRotation, t);
                }

                await UniTask.Yield(cancellationToken);
            }

            partTransform.position = targetPosition;
            partTransform.rotation = targetRotation;
        }
    }
}
