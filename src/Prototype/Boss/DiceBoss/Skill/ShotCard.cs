/*
 * Runs a networked boss attack that moves the boss along a spline chosen by health ratio and fires
 * fans of card bullets while it travels. Skill picks a preset, tweens the boss to the spline's
 * start, then runs the spline movement alongside a loop of attack triggers. Charge, Shot and
 * UnchargedShot are public entry points that act only on the server. Charge spawns pooled floating
 * cards whose types the server picks and sends to clients, and Update animates them until the
 * animation token is cancelled. Shot fires bullets that carry those types, and StopSkill releases
 * everything on the server and on clients.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using UnityEngine.Splines;

namespace Prototype.Boss.DiceBoss.Skill
{
    public class ShotCard : BossSkill<DiceBoss>
    {
        [SerializeField]
        private AnimationTrigger animationTrigger;

        [SerializeField] private GameObject projectilePrefab;
        [Header("Skill Settings")] [SerializeField] private int projectileCount = 5;
        [SerializeField] private float arcDegrees = 60f;
        [SerializeField] private float maxDistance = 18f;
        [SerializeField] private float bulletSpeed = 8f;
        [SerializeField] private List<MovePreset> movePresets = new();

        [Header("References")] [SerializeField]
        private Transform shootTransform;

        [SerializeField] private BulletType bulletType;

        [Header("Charge Animation")] [SerializeField]
        private float chargeTime = 1f;

        [SerializeField] private float floatSpeed = 5f;
        [SerializeField] private float floatAmplitude = 0.2f;
        [SerializeField] private float maxShakeStrength = 0.1f;
        [SerializeField] private float rotationSpeed = 90f;

        /// <summary>
        /// Floating card objects keyed by fan index, from 0 to projectileCount - 1.
        /// </summary>
        private readonly Dictionary<int, GameObject> floatingProjectileDict = new();
        /// <summary>
        /// Time.time at which each index spawned, which drives its shake ramp.
        /// </summary>
        private readonly Dictionary<int, float> projectileStartTimes = new();
        private CancellationTokenSource animationCancellationTokenSource;

        /// <summary>
        /// Offset of each card from shootTransform, rewritten every frame by
        /// UpdateAllProjectilePositions; a card is only animated once it has an entry here.
        /// </summary>
        private readonly Dictionary<int, Vector3> additiveAnimatedPositions = new();
        /// <summary>
        /// Card type per fan index. The server fills it in StartChargingAnimation and clients fill
        /// it in RpcStartChargeAnimation, and the firing loop reads it by the same index, so bullet
        /// i gets the type of floating card i.
        /// </summary>
        private readonly Dictionary<int, int> projectileCardTypes = new();
        /// <summary>
        /// Filled and emptied only through TryAddUpscaledPlayer and RemoveUpscaledPlayer, and
        /// cleared in StopSkill.
        /// </summary>
        private readonly HashSet<Player> upscaledPlayers = new ();
        /// <summary>
        /// Base time for the shared fan rotation applied in UpdateAllProjectilePositions.
        /// </summary>
        private float chargeStartTime;

        /// <summary>
        /// The boss can be hit only while animator layer 0 is in a state tagged Big.
        /// </summary>
        public override bool IsAttackable => Boss.StateEventProxy.GetCurrentTagHash(0) == AnimatorHash.Big;

        /// <summary>
        /// Detaches each spline from the hierarchy so it stays fixed in the world while
        /// StartMoveAsync moves the boss along it. Setting the local position after detaching
        /// places the spline object at the world origin.
        /// </summary>
        private void Awake()
        {
            foreach (var preset in movePresets)
            {
                if (preset.moveSpline != null)
                {
                    preset.moveSpline.transform.SetParent(null);
                    preset.moveSpline.transform.localPosition = Vector3.zero;
                    preset.moveSpline.transform.localRotation = Quaternion.identity;
                }
            }
        }

        /// <summary>
        /// Reparents the splines under the boss so they are torn down with it. Exceptions from
        /// already-destroyed transforms are swallowed.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            animationCancellationTokenSource?.Cancel();
            animationCancellationTokenSource?.Dispose();

            foreach (var preset in movePresets)
            {
                if (preset.moveSpline != null && BossBase != null)
                {
                    try
                    {
                        preset.moveSpline.transform.SetParent(BossBase.transform);
                        preset.moveSpline.transform.localPosition = Vector3.zero;
                        preset.moveSpline.transform.localRotation = Quaternion.identity;
                    }
                    catch (Exception)
                    {
                        // Transform might be destroyed, ignore
                    }
                }
            }
        }

        protected override void Update()
        {
            base.Update();
            UpdateAllProjectilePositions();
        }

        private void UpdateAllProjectilePositions()
        {
            // A null source makes the comparison null != false, which is true, so cards move only
            // while a live, uncancelled animation source exists.
            if (animationCancellationTokenSource?.Token.IsCancellationRequested != false) return;

            // The whole fan turns with time since the charge started. For example, rotationSpeed
            // 90 gives 180 degrees after 2 s.
            var rotationAngle = (Time.time - chargeStartTime) * rotationSpeed;

            foreach (var index in floatingProjectileDict.Keys)
            {
                if (!additiveAnimatedPositions.ContainsKey(index) ||
                    !projectileStartTimes.TryGetValue(index, out var startTime)) continue;

                // Every card uses the same sine phase, so they bob together.
                var floatOffset = Mathf.Sin(Time.time * floatSpeed) * floatAmplitude;
                // Shake grows linearly from 0 to maxShakeStrength over chargeTime after this card
                // spawned, and Lerp clamps it at the maximum afterwards. For example, 0.5 s into a
                // 1 s charge gives 0.05 when the maximum is 0.1.
                var shakeStrength = Mathf.Lerp(0, maxShakeStrength, (Time.time - startTime) / chargeTime);
                var randomShake = new Vector3(
                    UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                    UnityEngine.Random.Range(-shakeStrength, shakeStrength),
                    0
                );
                var baseAngle = GetAngleForIndex(index);
                var rotatedAngle = baseAngle + rotationAngle;
                var alignDirection = GetDirectionFromAngle(rotatedAngle);
                // The offset is the bob, plus the jitter, plus half a unit along the card's
                // rotated fan direction.
                additiveAnimatedPositions[index] = new Vector3(0, floatOffset, 0) +
                                                  randomShake +
                                                  (Vector3)alignDirection * 0.5f;

                if (!floatingProjectileDict.TryGetValue(index, out var go)) continue;

                go.transform.position = additiveAnimatedPositions[index] + shootTransform.position;

                // Turns the card about Z to point outward along its fan direction.
                var angle = Mathf.Atan2(alignDirection.y, alignDirection.x) * Mathf.Rad2Deg;
                go.transform.rotation = Quaternion.Euler(0, 0, angle);
            }
        }

        /// <summary>
        /// Runs on the server; if it returns through cancellation, StopSkill is not reached here.
        /// </summary>
        protected override async UniTask Skill(CancellationToken cancellationToken)
        {
            // Retargets when the current target is missing or dead.
            if (Target == null || ((Target as LivingEntity)?.IsDead ?? false))
            {
                Target = FindAliveTarget();
            }
            
            if (Target == null)
            {
                StopSkill();
                return;
            }

            // Only presets whose inclusive [minHealth, maxHealth] range contains this ratio are
            // eligible. For example, a ratio of 0.3 with presets [0, 0.5] and [0.5, 1] leaves only
            // the first.
            var healthRatio = CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value;
            var availablePresets = movePresets.FindAll(preset =>
                healthRatio >= preset.minHealth && healthRatio <= preset.maxHealth);

            if (availablePresets.Count == 0)
            {
                StopSkill();
                return;
            }

            var randomIndex = UnityEngine.Random.Range(0, availablePresets.Count);
            var currentPreset = availablePresets[randomIndex];
            var entryPoint = (Vector3)SplineUtility.EvaluatePosition(currentPreset.moveSpline.Spline, 0f);
            // Entry time is the 2D distance divided by the effective speed. For example, 6 units
            // at move speed 3 with a multiplier of 2 takes 1 s.
            var timeToEntry = Vector2.Distance(BossBase.transform.position, entryPoint) /
                              (CurrentEntity.Stat.MoveSpeed.Value * currentPreset.moveSpeedMultiplier);
            // Turns the boss toward the entry point over the same time the tween takes.
            BossWatch.SetWatchDir(entryPoint - BossBase.transform.position, timeToEntry, DG.Tweening.Ease.Linear);

            await LMotion.Create(BossBase.transform.position, entryPoint, timeToEntry)
                .BindToPosition(BossBase.transform)
                .ToUniTask(cancellationToken);

            // Spline travel uses the same effective speed as the approach, so the duration scales
            // with spline length.
            var totalDuration = currentPreset.moveSpline.Spline.GetLength() /
                                (CurrentEntity.Stat.MoveSpeed.Value * currentPreset.moveSpeedMultiplier);

            // Not awaited here, so the attack loop below runs while the boss is moving.
            var moveTask = StartMoveAsync(currentPreset, totalDuration, cancellationToken);

            // Triggers are spread evenly across the travel time. For example, 6 s with repeatCount
            // 3 fires at 0, 2 and 4 s.
            var attackInterval = totalDuration / currentPreset.repeatCount;
            Boss.BossAnimator.SetBool(AnimatorHash.IsAttacking, true);
            for (var i = 0; i < currentPreset.repeatCount; i++)
            {
                if (cancellationToken.IsCancellationRequested) break;

                Boss.BossAnimator.SetTrigger(AnimatorHash.TriggerAttack);
                // SuppressCancellationThrow returns true on cancellation, so the loop breaks
                // instead of throwing and IsAttacking is still cleared.
                if (await UniTask.WaitForSeconds(attackInterval, cancellationToken: cancellationToken)
                        .SuppressCancellationThrow()) break;
            }
            Boss.BossAnimator.SetBool(AnimatorHash.IsAttacking, false);

            await moveTask;
            StopSkill();
        }

        /// <summary>
        /// Samples the spline by normalized time once per frame and sets the position directly. It
        /// stops as soon as elapsed time reaches totalDuration, so the last sample is the final
        /// frame before the end.
        /// </summary>
        private async UniTask StartMoveAsync(MovePreset preset, float totalDuration,
            CancellationToken cancellationToken)
        {
            var elapsedTime = 0f;

            while (elapsedTime < totalDuration && !cancellationToken.IsCancellationRequested)
            {
                var normalizedTime = elapsedTime / totalDuration;
                var currentPosition = SplineUtility.EvaluatePosition(preset.moveSpline.Spline, normalizedTime);
                BossBase.transform.position = currentPosition;
                // Faces the boss along the spline tangent, blended over a single frame.
                BossWatch.SetWatchDir(((Vector2)(Vector3)SplineUtility.EvaluateTangent(preset.moveSpline.Spline, normalizedTime))
                    .normalized, Time.deltaTime, DG.Tweening.Ease.Linear);

                elapsedTime += Time.deltaTime;
                await UniTask.Yield(cancellationToken);
            }
        }

        /// <summary>
        /// Server-side cleanup: it stops card animation, returns every floating card to the pool
        /// and clears all per-index state, then has clients do the same. Resetting the trigger
        /// keeps a pending attack trigger from firing after the skill ends.
        /// </summary>
        public override void StopSkill()
        {
            animationCancellationTokenSource?.Cancel();
            animationCancellationTokenSource?.Dispose();
            animationCancellationTokenSource = null;
            Boss.BossAnimator.ResetTrigger(AnimatorHash.TriggerAttack);

            foreach (var index in floatingProjectileDict.Keys)
            {
                if (!floatingProjectileDict.TryGetValue(index, out var go)) continue;

                PoolManager.Release(go);
            }

            floatingProjectileDict.Clear();
            additiveAnimatedPositions.Clear();
            projectileStartTimes.Clear();
            projectileCardTypes.Clear();
            upscaledPlayers.Clear();

            RpcStopChargeAnimation();
            base.StopSkill();
        }

        [ClientRpc]
        private void RpcStopChargeAnimation()
        {
            // The host already cleaned up in StopSkill. Clients keep projectileCardTypes until the
            // next RpcStartChargeAnimation replaces it.
            if (NetworkServer.active) return;
            
            animationCancellationTokenSource?.Cancel();
            animationCancellationTokenSource?.Dispose();
            animationCancellationTokenSource = null;

            foreach (var index in floatingProjectileDict.Keys)
            {
                if (!floatingProjectileDict.TryGetValue(index, out var go)) continue;

                PoolManager.Release(go);
            }

            floatingProjectileDict.Clear();
            additiveAnimatedPositions.Clear();
            projectileStartTimes.Clear();
        }


        /// <summary>
        /// Links the animation to the skill token, so stopping the skill also ends the charge.
        /// </summary>
        public void Charge()
        {
            if (!NetworkServer.active) return;
            StartChargingAnimation(SkillCancellationTokenSource.Token).Forget();
        }

        /// <summary>
        /// Removes each floating card on every peer, fires bullets typed like the charged cards,
        /// then cancels the animation so Update stops driving the cards.
        /// </summary>
        public void Shot()
        {
            if (!NetworkServer.active) return;

            foreach (var index in floatingProjectileDict.Keys)
            {
                RpcRemoveFloatingProjectile(index);
            }

            FireProjectilesWithCardTypes(BossWatch.WatchDir);
            animationCancellationTokenSource?.Cancel();
        }

        /// <summary>
        /// Fires a fan with an independent random type per bullet, with no charge state.
        /// </summary>
        public void UnchargedShot()
        {
            if (!NetworkServer.active) return;

            FireProjectilesWithRandomCardTypes(BossWatch.WatchDir);
        }

        private async UniTask MoveRandomly(CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested) return;

            var position = WorldBound.GetRandomPosition(3f);
            await MoveTo(position, cancellationToken, 1f);
        }

        /// <summary>
        /// Returns the first living player in PlayerManager order, or null when all are dead.
        /// </summary>
        private LivingEntity FindAliveTarget()
        {
            foreach (var player in PlayerManager.Players)
            {
                if (!player.Player.IsDead)
                {
                    return player.Player;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Angles are measured from forwardDir. A partial arc includes both ends: 5 projectiles
        /// over 60 degrees step by 15, from -30 to 30. A full circle divides by the count so the
        /// last shot does not overlap the first: 4 projectiles give 0, 90, 180 and 270.
        /// </summary>
        private void FireProjectilesWithCardTypes(Vector2 forwardDir)
        {
            var fullCircle = Mathf.Approximately(arcDegrees, 360f);
            var angleStep = projectileCount > 1 ? arcDegrees / (fullCircle ? projectileCount : projectileCount - 1) : 0f;
            var startAngle = fullCircle ? 0f : -arcDegrees * 0.5f;
            
            for (var i = 0; i < projectileCount; i++)
            {
                var angle = startAngle + (angleStep * i);
                var dir = Quaternion.Euler(0, 0, angle) * forwardDir;
                var worldPos = (Vector2)shootTransform.position;
                var worldTargetPos = worldPos + (Vector2)dir * maxDistance;
                
                var attackEvent = new AttackEventBuilder(BossBase.CurrentEntity, GetDamage)
                    .Build();
                var bullet = BulletManager.Instance.CreateBullet(worldPos, worldTargetPos, bulletType, maxDistance, bulletSpeed,
                    attackEvent, NetworkUuid.Generate(), false, false);
                
                // Only bullets that have a stored type and a CardBullet component are typed. The
                // RPC applies the same type on clients by network id.
                if (projectileCardTypes.TryGetValue(i, out var cardType) &&
                    bullet.TryGetComponent<CardBullet>(out var cardBullet))
                {
                    cardBullet.SetCardType(cardType);
                    cardBullet.SetShotCard(this);
                    RpcSetCardBullet(cardBullet.NetworkUuid, cardType);
                }
            }
        }

        private void FireProjectilesWithRandomCardTypes(Vector2 forwardDir)
        {
            var fullCircle = Mathf.Approximately(arcDegrees, 360f);
            var angleStep = projectileCount > 1 ? arcDegrees / (fullCircle ? projectileCount : projectileCount - 1) : 0f;
            var startAngle = fullCircle ? 0f : -arcDegrees * 0.5f;

            for (var i = 0; i < projectileCount; i++)
            {
                var angle = startAngle + (angleStep * i);
                var dir = Quaternion.Euler(0, 0, angle) * forwardDir;
                var worldPos = (Vector2)shootTransform.position;
                var worldTargetPos = worldPos + (Vector2)dir * maxDistance;

                var attackEvent = new AttackEventBuilder(BossBase.CurrentEntity, GetDamage)
                    .Build();
                var bullet = BulletManager.Instance.CreateBullet(worldPos, worldTargetPos, bulletType, maxDistance, bulletSpeed,
                    attackEvent, NetworkUuid.Generate(), false, false);
                // The integer overload excludes the upper bound, so the type is 0 to 3.
                var randomIndex = UnityEngine.Random.Range(0,4);
                if (bullet.TryGetComponent<CardBullet>(out var cardBullet))
                {
                    cardBullet.SetCardType(randomIndex);
                    cardBullet.SetShotCard(this);
                    RpcSetCardBullet(cardBullet.NetworkUuid, randomIndex);
                }
            }
        }

        /// <summary>
        /// Runs on the server via Charge and on each client via RpcStartChargeAnimation. The linked
        /// source lets either the skill token or Shot end it.
        /// </summary>
        private async UniTask StartChargingAnimation(CancellationToken cancellationToken)
        {
            animationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            floatingProjectileDict.Clear();
            additiveAnimatedPositions.Clear();
            projectileStartTimes.Clear();
            // Clients keep the types that RpcStartChargeAnimation copied in just before calling
            // this.
            if(NetworkServer.active) projectileCardTypes.Clear();
            chargeStartTime = Time.time;

            var cardTypes = new int[projectileCount];
            if (NetworkServer.active)
            {
                for (var i = 0; i < projectileCount; i++)
                {
                    cardTypes[i] = UnityEngine.Random.Range(0, 4);
                    projectileCardTypes.Add(i, cardTypes[i]);
                }
                
                MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
                {
                    SoundEnum = SoundEnum.Dice_Charge,
                    Position = transform.position,
                    Volume = 1f,
                    MinDistance = 30f
                });
                RpcStartChargeAnimation(cardTypes);
            }
            
            // Card k appears once elapsed time exceeds k * delayPerShot. For example, chargeTime 1
            // with 5 cards spawns one every 0.2 s, with card 0 on the first later frame.
            var delayPerShot = chargeTime / projectileCount;
            var startTime = Time.time;
            var animateCount = 0;
            var spawnedAll = false;

            while (!animationCancellationTokenSource.Token.IsCancellationRequested)
            {
                var spawnedThisFrame = 0;
                var animationTime = Time.time - startTime;

                while (animateCount * delayPerShot < animationTime)
                {
                    // Caps spawning at three cards per frame, so after a long frame the rest catch
                    // up over the following frames.
                    if (spawnedThisFrame > 2) break;

                    var index = animateCount;
                    var angle = GetAngleForIndex(index);
                    var aimDirection = GetDirectionFromAngle(angle);
                    var spawnPosition = (Vector2)shootTransform.position + aimDirection * 0.5f;

                    // This pooled position is only the start; Update overwrites it from the
                    // additive offset.
                    var go = PoolManager.Get(projectilePrefab, spawnPosition, Quaternion.identity);
                    floatingProjectileDict.Add(index, go);
                    additiveAnimatedPositions.Add(index, Vector3.zero);
                    projectileStartTimes.Add(index, Time.time);

                    if (projectileCardTypes.TryGetValue(index, out var cardType) &&
                        go.TryGetComponent<CardBullet>(out var cardBullet))
                    {
                        cardBullet.SetCardType(cardType);
                        cardBullet.SetShotCard(this);
                    }

                    animateCount++;
                    spawnedThisFrame++;

                    if (animateCount >= projectileCount)
                    {
                        spawnedAll = true;
                        break;
                    }
                }

                if (spawnedAll) break;

                await UniTask.Yield(cancellationToken: animationCancellationTokenSource.Token);
            }

            // Keeps the cards floating for a further chargeTime after the last one spawns, unless
            // cancelled first.
            await UniTask.WaitForSeconds(chargeTime, cancellationToken: animationCancellationTokenSource.Token);
        }

        [ClientRpc]
        private void RpcSetCardBullet(NetworkUuid networkUuid, int index)
        {
            if (NetworkServer.active) return;

            // Clients find the bullet by the id the server generated, and skip it if it has not
            // arrived.
            var bullet = BulletManager.Instance.GetBullet(networkUuid);
            if (bullet == null) return;

            var cardBullet = bullet.GetComponent<CardBullet>();
            if (cardBullet == null) return;;
                
            cardBullet.SetCardType(index);
            cardBullet.SetShotCard(this);
        }

        [ClientRpc]
        private void RpcStartChargeAnimation(int[] cardTypes)
        {
            // The host already runs its own charge from Charge.
            if (NetworkServer.active) return;

            projectileCardTypes.Clear();
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Dice_Charge,
                Position = transform.position,
                Volume = 1f,
                MinDistance = 30f
            });
            for (var i = 0; i < cardTypes.Length; i++)
            {
                projectileCardTypes.Add(i, cardTypes[i]);
            }

            // Uses the client's skill token when it has one, otherwise an uncancellable token, so
            // the animation then ends only through StopSkill, Shot or RpcStopChargeAnimation.
            StartChargingAnimation(SkillCancellationTokenSource?.Token ?? CancellationToken.None).Forget();
        }

        [ClientRpc]
        private void RpcRemoveFloatingProjectile(int index)
        {
            // Runs on host and clients. Removing the entry keeps StopSkill from releasing the same
            // object twice.
            if (floatingProjectileDict.TryGetValue(index, out var go))
            {
                PoolManager.Release(go);
                floatingProjectileDict.Remove(index);
            }
        }

        /// <summary>
        /// Uses the same spacing as the firing fan, but measured from world +X rather than from the
        /// watch direction.
        /// </summary>
        private float GetAngleForIndex(int index)
        {
            var fullCircle = Mathf.Approximately(arcDegrees, 360f);
            var angleStep = projectileCount > 1 ? arcDegrees / (fullCircle ? projectileCount : projectileCount - 1) : 0f;
            var startAngle = fullCircle ? 0f : -arcDegrees * 0.5f;
            return startAngle + (angleStep * index);
        }

        /// <summary>
        /// Converts degrees to a unit vector: 0 gives (1, 0) and 90 gives (0, 1).
        /// </summary>
        private Vector2 GetDirectionFromAngle(float angle)
        {
            var rad = angle * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
        }

        /// <summary>
        /// Returns false when the player is already in the set.
        /// </summary>
        public bool TryAddUpscaledPlayer(Player player)=>upscaledPlayers.Add(player);
        public void RemoveUpscaledPlayer(Player player)=>upscaledPlayers.Remove(player);
        
        /// <summary>
        /// A preset is eligible when the health ratio lies in [minHealth, maxHealth].
        /// moveSpeedMultiplier scales both the approach and the spline travel, and repeatCount sets
        /// how many attack triggers fire and how far apart they are.
        /// </summary>
        [Serializable]
        public class MovePreset
        {
            public SplineContainer moveSpline;

            [Range(0f, 1f)] public float minHealth;

            public float moveSpeedMultiplier = 1f;
            public int repeatCount = 3;

            [Range(0f, 1f)] public float maxHealth = 1f;
        }
    }
}
