/*
 * The boss sits at the centre of the StumbleMap, turns toward the ground area with the most
 * players (or a random area once awakened), and can be hurt only while stumbled onto that area. On
 * the server, Update picks the target area, ApplyAngle snaps the direction to the nearest entry of
 * stumbleAngles and passes it to StumbleBossWatch, and RpcSyncTargetArea repeats that choice on
 * clients. SetStumbled and ServerSetStumbledWithCurrentTarget drive the SetStumbledWithTarget RPC.
 * Stumbling moves the boss onto the area, unhides it and clears invincibility, and standing up
 * reverses all three. Each hit passes through OnTakeDamage, which pushes the spring collectors on
 * every client and sets the damage to zero while the boss is invincible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data.Items;
using DG.Tweening;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.Serialization;

namespace Prototype.Boss.StumbleBoss
{
    public class StumbleBoss : BossBase
    {
        public StumbleMap StumbleMap { get; private set; }
        public GroundArea TargetArea { get; private set; }
        /// <summary>
        /// IsRageAble allows rage only while CurrentPhase is below this count.
        /// </summary>
        [SerializeField] int phaseCount = 3;

        /// <summary>
        /// Candidate facing angles in degrees; ApplyAngle picks whichever is closest to the
        /// direction of the target area.
        /// </summary>
        [FormerlySerializedAs("_stumbleAngles")] [SerializeField]
        List<float> stumbleAngles = new() { 45f, 135f, 225f, 315f };

        /// <summary>
        /// The first active point is where the push on the spring collectors starts when the boss
        /// stumbles.
        /// </summary>
        [FormerlySerializedAs("_eyeForcePoints")] [SerializeField]
        List<Transform> eyeForcePoints = new();

        /// <summary>
        /// Filled on first use by ResetSpringCollectors from children, inactive ones included, and
        /// reused after that.
        /// </summary>
        List<SpringCollector> _springCollectors = new();

        [FormerlySerializedAs("_eyeAnimators")] [SerializeField]
        List<Animator> eyeAnimators = new();

        private static readonly int IsStumbledAnimatorHash = Animator.StringToHash("IsStumbled");
        private static readonly int IsReadyAnimatorHash = Animator.StringToHash("IsReady");
        private static readonly int OnHitAnimatorHash = Animator.StringToHash("OnHit");

        private List<StumbleLegAnimation> _stumbleLegAnimations;

        private bool _isTargetLocked;

        /// <summary>
        /// Update does not retarget while this is true; on the server a change is broadcast to
        /// clients.
        /// </summary>
        public bool IsTargetLocked
        {
            get => _isTargetLocked;
            set
            {
                // Unchanged values return here, so repeated sets send no extra RPC.
                if (_isTargetLocked == value) return;
                _isTargetLocked = value;
                if (Mirror.NetworkServer.active)
                {
                    RpcIsTargetLocked(value);
                }
            }
        }

        [ClientRpc]
        private void RpcIsTargetLocked(bool isLocked)
        {
            // On a host the server has already stored the value, so the RPC stops here; on a pure
            // client the setter only stores it, because NetworkServer.active is false there.
            if (Mirror.NetworkServer.active) return;
            IsTargetLocked = isLocked;
        }

        public float DecreasedLookDelay { get; set; }
        public float DecreasedStandDelay { get; set; }
        public int SkillCount { get; set; }
        private StumbleBossWatch _stumbleBossWatch;
        /// <summary>
        /// Rolled on every skill use; once awakened, Update targets this area instead of the most
        /// crowded one.
        /// </summary>
        private int _randomAreaIndex;

        /// <summary>
        /// When no collectors are cached it searches the children once, and if none exist it
        /// returns without resetting anything.
        /// </summary>
        public void ResetSpringCollectors()
        {
            if (_springCollectors.Count == 0)
            {
                _springCollectors = GetComponentsInChildren<SpringCollector>(true).ToList();
                if (_springCollectors.Count == 0) return;
            }

            foreach (var springCollector in _springCollectors)
            {
                springCollector.ResetAll();
            }
        }

        /// <summary>
        /// Example: with phaseCount 3, CurrentPhase 2 and 60 of 100 health, the ratio is 0.6, which
        /// is below 0.65, so rage is allowed; at CurrentPhase 3 it is not.
        /// </summary>
        public override bool IsRageAble => CurrentPhase < phaseCount &&
                                           HealthRatio < 0.65f;

        private float HealthRatio => CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value;

        protected override void Awake()
        {
            base.Awake();

            OnUseSkillEvent += OnUseSkill;


            // Eye animators keep their state across disable, so re-enabling them does not snap
            // back to default values.
            foreach (var eyeAnimator in eyeAnimators)
            {
                eyeAnimator.keepAnimatorStateOnDisable = true;
                eyeAnimator.writeDefaultValuesOnDisable = false;
            }

            // Initialize throws if any ground area slot is empty or there are more areas than map
            // positions.
            StumbleMap = FindAnyObjectByType<StumbleMap>();
            StumbleMap.Initialize(this);
            TargetArea = null;
            _stumbleLegAnimations = GetComponentsInChildren<StumbleLegAnimation>().ToList();
            CurrentEntity.OnServerDeadEvent += LivingEntity_OnServerDeadEvent;
            CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);

            // Rotation state and target angles go through StumbleBossWatch members, so any other
            // watch type is rejected at startup.
            _stumbleBossWatch = BossWatch as StumbleBossWatch ??
                                throw new InvalidOperationException("BossWatch is not StumbleBossWatch");
        }


        /// <summary>
        /// If the boss dies while stumbled, the area's stumble is cleared and the boss stands back
        /// up.
        /// </summary>
        private void LivingEntity_OnServerDeadEvent(AttackEvent attackEvent)
        {
            if (BossAnimator.Animator.GetBool(IsStumbledAnimatorHash))
            {
                TargetArea?.ClearStumble();
                SetStumbled(false);
            }
        }

        /// <summary>
        /// Polls once per Update frame until the watch stops rotating; cancelling the token ends
        /// the wait with a cancellation.
        /// </summary>
        public async UniTask WaitForRotation(CancellationToken cancellationToken)
        {
            while (_stumbleBossWatch.IsRotating)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, cancellationToken);
            }
        }

        [ServerCallback]
        private void SetStumbled(bool isStumbled)
        {
            if (!Mirror.NetworkServer.active) return;
            // Broadcasts the server's current TargetArea together with the new state.
            SetStumbledWithTarget(isStumbled, TargetArea);
        }

        [ClientRpc]
        void SetStumbledWithTarget(bool isStumbled, GroundArea targetArea)
        {
            if (targetArea != null)
            {
                TargetArea = targetArea;
            }

            BossAnimator.Animator.SetBool(IsStumbledAnimatorHash, isStumbled);
            // Advancing the animator right away lets the new bool take effect in this call rather
            // than on the next frame.
            BossAnimator.Animator.Update(Time.deltaTime);

            if (TargetArea == null) return;

            if (isStumbled)
            {
                // Network transform sync is turned off while stumbled so the locally set area
                // position is kept, and it is turned back on when standing.
                BossMove.NetworkTransformBase.enabled = false;
                SetPosition(TargetArea.transform.position, true);
                CurrentEntity.IsHide.DeActive(this);
                ResetSpringCollectors();

                //apply force to spring collectors
                var activeEyePoint = eyeForcePoints.FirstOrDefault(x => x.gameObject.activeInHierarchy);
                // With no active eye point there is no push; otherwise every collector is pushed
                // from the eye point toward the map centre with twice that offset.
                if (activeEyePoint != null)
                {
                    foreach (var springCollector in _springCollectors)
                    {
                        var direction = (StumbleMap.transform.position - activeEyePoint.position);
                        springCollector.AddForceAll(direction * 2, activeEyePoint.position);
                    }
                }
            }
            else
            {
                BossMove.NetworkTransformBase.enabled = true;
                // Standing returns to the last stand offset around the map centre.
                SetPosition(_standOffset, false);
                CurrentEntity.IsHide.Active(this);
            }

            // Legs move only while standing, and the boss loses invincibility only while stumbled.
            _stumbleLegAnimations?.ForEach(x => x.CanMove = !isStumbled);
            CurrentEntity.IsInvincible = !isStumbled;
        }

        [ClientRpc]
        void RpcAddForceAll(Vector3 force, Vector3 position)
        {
            // Null collectors are skipped, and every eye animator also gets the hit trigger.
            foreach (var springCollector in _springCollectors)
                springCollector?.AddForceAll(force, position);
            foreach (var eyeAnimator in eyeAnimators)
                eyeAnimator.SetTrigger(OnHitAnimatorHash);
        }


        public void SetReady(bool isReady)
        {
            if (Mirror.NetworkServer.active)
                BossAnimator.SetBool(IsReadyAnimatorHash, isReady);
        }


        /// <summary>
        /// Runs for every hit, even while invincible, so the boss still wobbles when damage is set
        /// to zero.
        /// </summary>
        private void OnTakeDamage(AttackEvent e)
        {
            RpcAddForceAll(e.direction * 2f, e.position);
            if (CurrentEntity.IsInvincible)
            {
                e.damage = 0;
            }
        }

        /// <summary>
        /// Resets the delays and skill count for the next cycle; SetStumbled stands the boss up
        /// only on the server.
        /// </summary>
        protected override void OnGroggyEnd()
        {
            base.OnGroggyEnd();
            //Reset On End
            DecreasedLookDelay = 1f;
            DecreasedStandDelay = 1f;
            SkillCount = 0;

            if (Mirror.NetworkServer.active)
                BossAnimator.SetBool(IsStumbledAnimatorHash, false);

            SetStumbled(false);
        }

        /// <summary>
        /// Server only: retargets each frame unless locked, groggy or dead.
        /// </summary>
        private void Update()
        {
            if (!Mirror.NetworkServer.active) return;
            if (IsTargetLocked) return;
            if (MonsterStateController.MonsterState.HasAnyFlag(MonsterState.Groggy)) return;
            if (CurrentEntity.IsDead) return;

            // Find the GroundArea with the highest PlayerCount
            var maxPlayerCountArea = StumbleMap.groundAreas.OrderByDescending(x => x.PlayerCount).First();
            // OrderByDescending is stable, so ties keep array order: with counts 0, 2, 2, 1 the
            // second area wins. Once awakened, the random index from the last skill replaces that
            // pick.
            if (IsAwakened)
                maxPlayerCountArea = StumbleMap.groundAreas[_randomAreaIndex];
            // Check if TargetArea is the same as maxPlayerCountArea
            if (maxPlayerCountArea == null || TargetArea == maxPlayerCountArea)
            {
                return;
            }
            // Update TargetArea
            TargetArea = maxPlayerCountArea;

            // While paused the target is cleared and the watch reset, so on every frame the next
            // Update sees a different area and clears it again.
            if (PauseBoss)
            {
                TargetArea = null;
                _stumbleBossWatch.SetTargetArea(0f);
                _stumbleBossWatch.IsWatchingLeft = true;
                return;
            }
            ApplyAngle();
            // The server turns first, then tells the clients which area was chosen.
            RpcSyncTargetArea(maxPlayerCountArea);
        }

        protected override void TriggerAwakening()
        {
            base.TriggerAwakening();
            _stumbleBossWatch.SetStumbleWatchSpeed(720f);
            SkillSpareTime = 0f;
        }

        [ClientRpc]
        public void RpcSyncTargetArea(GroundArea targetArea)
        {
            SoundManager.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Stumble_Turn,
                Position = transform.position,
                Volume = 1f,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
            if (Mirror.NetworkServer.active) return;
            TargetArea = targetArea;
            ApplyAngle();
        }

        [Server]
        public void ServerSetStumbledWithCurrentTarget(bool isStumbled)
        {
            SetStumbledWithTarget(isStumbled, TargetArea);
        }

        /// <summary>
        /// Example: a direction angle of 100 gives distances of 55, 35, 125 and 145 to 45, 135, 225
        /// and 315, so 135 is chosen. DeltaAngle takes the shortest way around the circle, and on a
        /// tie the earlier entry wins because the comparison is strict.
        /// </summary>
        private void ApplyAngle()
        {
            if (TargetArea == null) return;
            var vectorAngle = StumbleBossWatch.GetMovementVectorAngle(TargetArea.transform.position - transform.position);
            var minDiffAngle = stumbleAngles[0];
            var minDiff = Mathf.Abs(Mathf.DeltaAngle(vectorAngle, minDiffAngle));
            foreach (var stumbleAngle in stumbleAngles)
            {
                var diff = Mathf.Abs(Mathf.DeltaAngle(vectorAngle, stumbleAngle));
                if (diff < minDiff)
                {
                    minDiff = diff;
                    minDiffAngle = stumbleAngle;
                }

            }

            _stumbleBossWatch.SetTargetArea(minDiffAngle);
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Clients start centred on the map, hidden and invincible, until a stumble RPC
            // arrives.
            transform.position = StumbleMap.transform.position;

            CurrentEntity.IsHide.Active(this);
            CurrentEntity.IsInvincible = true;
        }

        private void OnUseSkill(BossSkillHolder skill)
        {
            skill.OnSkillEnd += OnStopSkill;
            // Random.Range with ints excludes the upper bound, so the index runs from 0 to the
            // area count minus 1.
            _randomAreaIndex = UnityEngine.Random.Range(0, StumbleMap.groundAreas.Count());
        }

        private void OnStopSkill(BossSkillHolder skill)
        {
            // Unsubscribing here makes the handler run once for each skill use.
            skill.OnSkillEnd -= OnStopSkill;
            BossAnimator.ResetTrigger(OnHitAnimatorHash);
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            OnUseSkillEvent -= OnUseSkill;
            StumbleMap.CleanUp();
        }

        [ServerCallback]
        public void ServerSpawnGum()
        {
            if (!Mirror.NetworkServer.active) return;
            // At most one gum exists at a time, and none spawns once the boss is awakened.
            if (StumbleMap.groundAreas.Any(x => x.HasGum))
            {
                return;
            }

            if (IsAwakened)
            {
                return;
            }

            // Pick a ground area the boss is not on.
            var groundArea = StumbleMap.groundAreas.Where(x => !x.HasBoss).RandomPick();
            // Nothing spawns when no area without the boss could be picked.
            if (groundArea == null) return;

            // Spawn the gum item
            var gumItem = Database
                .Search<Data.Items.Item>("Item_GumBubble")
                .Spawn(groundArea.transform.position)
                .GetComponent<GumItem>();
            // Instantiate and set the gum bubble on the ground area

            RpcSetGumBubble(groundArea, gumItem);
        }

        [ClientRpc]
        void RpcSetGumBubble(GroundArea randomGround, GumItem gumItem)
        {
            SoundManager.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.Moldy_MaceActivePop,
                Position = randomGround.transform.position,
                Volume = 1f,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });

            randomGround.SetGumBubble(gumItem);
        }

        /// <summary>
        /// Last offset from the map centre used for standing; it is set to zero once the boss is
        /// dead.
        /// </summary>
        private Vector3 _standOffset;
        public Vector3 StandOffset => _standOffset;

        /// <summary>
        /// In world mode the boss moves at once. In offset mode the offset is always stored but
        /// applied only when not stumbled, so a stumbled boss takes it when it stands. Example: map
        /// at (10,0,0) with offset (1,0.5) puts the boss at (11,0.5,0).
        /// </summary>
        public void SetPosition(Vector2 currentVector, bool isWorldPosition = false)
        {
            if (isWorldPosition)
            {
                transform.position = currentVector;
                BossMove.MoveToTarget(currentVector, 0f, Ease.Linear);
            }
            else
            {
                _standOffset = currentVector;
                if (CurrentEntity.IsDead) _standOffset = Vector3.zero;
                var standPosition = StumbleMap.transform.position + _standOffset;
                if (!BossAnimator.Animator.GetBool(IsStumbledAnimatorHash))
                {
                    transform.position = standPosition;
                    BossMove.MoveToTarget(standPosition, 0f, Ease.Linear);
                }
            }
        }

        public void PlayLegSound(int index)
        {
            // Even indices play the right leg, and odd ones, negatives included, play the left.
            var soundEnum = index % 2 == 0 ? SoundEnum.Stumble_RightLeg : SoundEnum.Stumble_LeftLeg;
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = soundEnum,
                Position = transform.position,
                Volume = 0.4f,
                MinDistance = 0.2f,
                MaxDistance = 30f
            });
        }
    }
}
