/*
 * Runs a networked boss that keeps a set of the iron ball items it owns, moves between a grounded
 * and a hovering state, and decides which skill may run from a skill counter. Iron balls enter the
 * set through CreateIron or RegisterIronBall. They leave it through UnregisterIronBall or when
 * ItemManager reports the item unregistered. A hit from the silver ball item breaks that item and
 * starts groggy, which resets the skill counter to zero. Hovering tweens run only on the server,
 * ClientRpcs mirror the reparenting and sorting changes to clients, and clients wait matching
 * durations so their animator flags change roughly in step.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using _02.Scripts.UI;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using ZLinq;

namespace Prototype.Boss.MagneticBoss
{
    public class MagneticBoss : BossBase
    {
        [SerializeField] private AnimationCurve hoverUpCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] private AnimationCurve hoverDownCurve = AnimationCurve.Linear(0, 0, 1, 1);
        [SerializeField] private float hoverChangeDuration = 0.8f;
        [SerializeField] private Transform leftHandTransform;
        [SerializeField] private Transform rightHandTransform;
        [SerializeField] private StateEventProxy stateEventProxy;
        [SerializeField] public AnimationTrigger animationTrigger;

        [SerializeField] private GameObject shadowObject;
        [SerializeField] private SortingGroup sortingGroup;

        /// <summary>
        /// Shared with subclasses. Being a set, adding the same ball twice keeps one entry.
        /// </summary>
        protected readonly HashSet<IronBallItem> InternalIronBalls = new();
        /// <summary>
        /// Returns a new array on each read, so callers can iterate while balls are added or
        /// removed.
        /// </summary>
        public IReadOnlyCollection<IronBallItem> IronBalls => InternalIronBalls.ToArray();

        [SerializeField] private AudioSource castingAudioSource;

        /// <summary>
        /// Compared against a phase-dependent limit in CheckCanUseSkill and reset to 0 by OnGroggy.
        /// </summary>
        public int SkillIndex { get; set; }

        public void RegisterIronBall(IronBallItem item)
        {
            InternalIronBalls.Add(item);
        }

        public void UnregisterIronBall(IronBallItem item)
        {
            InternalIronBalls.Remove(item);
        }

        /// <summary>
        /// Pushes every SimulationConnecter under the boss, inactive ones included, away from the
        /// last hit, or to the right when there was none. Example: direction (0,1) with no start
        /// position gives force (0,1). Mathf.Sign(0) is 1, so blending halfway toward (1,0) gives
        /// (0.5,0.5). Normalized and scaled by 4, that is about (2.83,2.83).
        /// </summary>
        public void Simulate()
        {
            var targetDirection = Vector2.right;
            var startPos = Vector2.zero;
            if (CurrentEntity.LastAttackEvent != null)
            {
                targetDirection = CurrentEntity.LastAttackEvent.direction;
                startPos = CurrentEntity.LastAttackEvent.position;

                // A zero hit direction falls back to pointing right.
                if (targetDirection == Vector2.zero)
                    targetDirection = Vector2.right;
            }

            foreach (var connector in GetComponentsInChildren<SimulationConnecter>(true))
            {
                var force = targetDirection;
                // A zero start position counts as none, so a hit exactly at the origin also skips
                // the blend away from the hit point.
                if (startPos != Vector2.zero)
                    force = Vector2.Lerp(((Vector2)connector.transform.position - startPos).normalized,
                        targetDirection, 0.7f);
                // Pulls the force halfway toward a flat horizontal push on the same side, then
                // normalizes so every connector gets magnitude 4.
                force = Vector2.Lerp(force, new Vector2(Mathf.Sign(force.x), 0), 0.5f).normalized;
                connector.Simulate(force * 4f, 130f);
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Removed again in OnDestroy so the handler does not outlive this object.
            ItemManager.OnItemUnregistered += OnItemUnregistered;

            CurrentEntity.OnTakeDamageByItemEvent += OnTakeDamageByItem;

            // 자신이 사용하는 shader
            _spriteRenderers.AddRange(GetComponentsInChildren<SpriteRenderer>(true)
                .Where(x => x.sharedMaterial.shader.name == "Shader Graphs/Entity"));
        }

        /// <summary>
        /// Subscribes to the skill's end; OnStopSkill unsubscribes itself, so each use adds and
        /// removes exactly one handler.
        /// </summary>
        private void OnUseSkill(BossSkillHolder skill)
        {
            skill.OnSkillEnd += OnStopSkill;
        }


        /// <summary>
        /// Clears the attack flag and any pending ShotBalls trigger so the animator does not replay
        /// a shot after the skill ends.
        /// </summary>
        private void OnStopSkill(BossSkillHolder skill)
        {
            skill.OnSkillEnd -= OnStopSkill;
            BossAnimator.SetBool(AnimatorHash.IsAttacking, false);
            BossAnimator.ResetTrigger(AnimatorHash.ShotBalls);
        }

        /// <summary>
        /// Skill-end animator cleanup is wired only while this object is started as a client, and
        /// removed in OnStopClient.
        /// </summary>
        public override void OnStartClient()
        {
            base.OnStartClient();
            OnUseSkillEvent += OnUseSkill;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();
            OnUseSkillEvent -= OnUseSkill;
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            ItemManager.OnItemUnregistered -= OnItemUnregistered;
        }

        private void OnItemUnregistered(Item item)
        {
            if (item.TryGetComponent(out IronBallItem ironBallItem))
                InternalIronBalls.Remove(ironBallItem);
        }

        /// <summary>
        /// Only the item with id "Item_SilverBall" affects the boss. That item is broken with a
        /// fixed 1-damage event, groggy starts without being awaited, and clients get the groggy
        /// effect.
        /// </summary>
        private void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
        {
            if (item.Data.Id != "Item_SilverBall")
                return;

            item.GetComponent<BreakHandle>()
                .OnBreak(new AttackEvent(attackEvent.attacker, 1f, default, default, 0f));

            GoGroggy().Forget();
            RpcGroggyEffect();
        }

        protected override void OnGroggy()
        {
            base.OnGroggy();

            // Groggy restarts the skill rotation from the first step and cuts off any casting
            // sound.
            SkillIndex = 0;
            castingAudioSource.Stop();

            BossAnimator.SetTrigger(AnimatorHash.TriggerIsGroggy);
            BossAnimator.SetBool(AnimatorHash.IsGroggy, true);

            RpcPlayGroggySound();
        }

        [ClientRpc]
        private void RpcPlayGroggySound()
        {
            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Boss_Groggy,
                AudioType = AudioType.SFX,
                Volume = 0.7f,
                MinDistance = 8,
                MaxDistance = 30,
                Position = CurrentEntity.CenterPos,
                IsRandomPitch = false
            });
        }

        protected override void OnGroggyEnd()
        {
            base.OnGroggyEnd();

            BossAnimator.SetBool(AnimatorHash.IsGroggy, false);
        }

        /// <summary>
        /// Rising sets invincible and hidden, then waits for animation trigger 3. The server then
        /// rises to local y 8 while shrinking to half scale. It reparents to the first active HP
        /// slider, keeping world position, snaps to local y 200 and settles at 15. Landing reverses
        /// this: up to 200 in slider space, detach, reset scale and position, then descend to zero.
        /// Only after that are hiding and invincibility cleared.
        /// </summary>
        public async UniTask ChangeHoverState(bool isHovering, CancellationToken cancellationToken = default)
        {
            // Set before any await so IsRageAble is false for the whole transition in either
            // direction.
            _isHovering = isHovering;
            if (isHovering)
            {
                CurrentEntity.IsInvincible = true;

                if (NetworkServer.active)
                {
                    CurrentEntity.RpcSetIsHide(true, this);
                    RpcSetHoverVisuals(true);
                }

                BossAnimator.SetBool(AnimatorHash.IsHovering, true);

                await animationTrigger.WaitTriggerAsync(3, cancellationToken);

                if (NetworkServer.active)
                {
                    // Not awaited, so the shrink runs alongside the rise that follows.
                    LMotion.Create(transform.localScale, transform.localScale / 2, hoverChangeDuration)
                        .WithEase(hoverUpCurve)
                        .BindToLocalScale(transform)
                        .ToUniTask(cancellationToken);
                    await LMotion.Create(transform.localPosition, Vector3.up * 8, hoverChangeDuration)
                        .WithEase(hoverUpCurve)
                        .BindToLocalPosition(transform)
                        .ToUniTask(cancellationToken);

                    // Clients reparent through this RPC. The server does its own reparenting below
                    // because the RPC returns early on an active server.
                    RpcSetHoverParent(true);
                    var parent = NetworkSingleton<BossHpSlider>.Instance.ActiveHpSliders.First().transform;
                    transform.SetParent(parent, true);
                    // After reparenting, local position is in the slider's space, so the boss
                    // drops in from y 200 to y 15 under the slider.
                    transform.localPosition = Vector3.up * 200;
                    await LMotion.Create(transform.localPosition, Vector3.up * 15, hoverChangeDuration)
                        .WithEase(hoverUpCurve)
                        .BindToLocalPosition(transform)
                        .ToUniTask(cancellationToken);
                }
                else
                {
                    // Clients only wait out the two awaited server tweens so that the method
                    // returns after about the same time.
                    await UniTask.WaitForSeconds(hoverChangeDuration, false, PlayerLoopTiming.Update, cancellationToken);
                    await UniTask.WaitForSeconds(hoverChangeDuration, false, PlayerLoopTiming.Update, cancellationToken);
                }
            }
            else
            {
                if (NetworkServer.active)
                {
                    // Climbs back out of view in slider space before detaching.
                    await LMotion.Create(transform.localPosition, Vector3.up * 200, hoverChangeDuration)
                        .WithEase(hoverUpCurve)
                        .BindToLocalPosition(transform)
                        .ToUniTask(cancellationToken);
                    RpcSetHoverParent(false);

                    // Detaching keeps world position, so scale and position are reset explicitly
                    // before the descent starts from y 8.
                    transform.SetParent(null);
                    transform.localScale = Vector3.one;
                    transform.localPosition = Vector3.up * 8;
                }
                else
                {
                    // Matches the single server tween above.
                    await UniTask.WaitForSeconds(hoverChangeDuration, false, PlayerLoopTiming.Update, cancellationToken);
                }

                // Cleared before the descent so the landing animation plays while the boss moves
                // down.
                BossAnimator.SetBool(AnimatorHash.IsHovering, false);

                if (NetworkServer.active)
                {
                    await LMotion.Create(transform.localPosition, Vector3.zero, hoverChangeDuration)
                        .WithEase(hoverDownCurve)
                        .BindToLocalPosition(transform)
                        .ToUniTask(cancellationToken);
                    CurrentEntity.RpcSetIsHide(false, this);
                    RpcSetHoverVisuals(false);
                }
                else
                {
                    await UniTask.WaitForSeconds(hoverChangeDuration, false, PlayerLoopTiming.Update, cancellationToken);
                }


                // Reached only after both landing steps complete.
                CurrentEntity.IsInvincible = false;
            }
        }


        private bool _isHovering;
        /// <summary>
        /// Rage is blocked while hovering and during both transitions, on top of the base
        /// conditions.
        /// </summary>
        public override bool IsRageAble => !_isHovering && base.IsRageAble;

        [ClientRpc]
        private void RpcSetHoverVisuals(bool isHovering)
        {
            if (isHovering)
            {
                shadowObject.SetActive(false);
                sortingGroup.sortingOrder = 100;
                // Draws the boss on the UI sorting layer above normal sprites while it hangs under
                // the HP slider.
                sortingGroup.sortingLayerName = "InGameUI";
            }
            else
            {
                shadowObject.SetActive(true);
                sortingGroup.sortingOrder = 0;
                sortingGroup.sortingLayerName = "Default";
            }
        }

        [ClientRpc]
        private void RpcSetHoverParent(bool attachToHpSlider)
        {
            // An active server, host included, has already reparented in ChangeHoverState.
            if (NetworkServer.active) return;

            if (attachToHpSlider)
            {
                var parent = NetworkSingleton<BossHpSlider>.Instance.ActiveHpSliders.First().transform;
                // Picks the same first active slider as the server and keeps world position.
                transform.SetParent(parent, true);
            }
            else
            {
                transform.SetParent(null);
                transform.localScale = Vector3.one;
            }
        }

        public void SetAttackState(bool isAttacking)
        {
            BossAnimator.SetBool(AnimatorHash.IsAttacking, isAttacking);
        }

        /// <summary>
        /// Completes once layer 0 enters a state tagged Attack.
        /// </summary>
        public async UniTask AttackAnimationAsync(CancellationToken cancellationToken)
        {
            BossAnimator.SetBool(AnimatorHash.IsAttacking, true);

            await stateEventProxy.WaitForStateEnterByTagAsync(AnimatorHash.Attack, 0,
                cancellationToken);
        }

        /// <summary>
        /// Completes once layer 0 leaves the Attack-tagged state.
        /// </summary>
        public async UniTask DisableAttackAnimationAsync(CancellationToken cancellationToken)
        {
            BossAnimator.SetBool(AnimatorHash.IsAttacking, false);

            await stateEventProxy.WaitForStateExitByTagAsync(AnimatorHash.Attack, 0, true,
                cancellationToken);
        }

        /// <summary>
        /// Runs only on the server; on clients Mirror skips the body and the call returns null.
        /// ChargedMagneticBoss overrides this.
        /// </summary>
        [ServerCallback]
        public virtual IronBallItem CreateIron(Vector2 position, Vector2 spriteOffset)
        {
            var item = Database.Search<Data.Items.Item>("Item_IronBall").Spawn(position, Quaternion.identity, 0,
                ItemSpawnType.Drop);
            // Places the item's sprite at the given offset from the spawned item's root.
            item.itemSpriteTransform.position = item.transform.position + (Vector3)spriteOffset;

            var ironBallItem = item.GetComponent<IronBallItem>();
            ironBallItem.Initialize(this);
            InternalIronBalls.Add(ironBallItem);
            return ironBallItem;
        }

        /// <summary>
        /// The limit is 5 in phase 1 and 6 in phase 2; any other phase throws. In phase 1,
        /// SkillIndex 0 to 3 allows any skill except CrossIronBall and PairingIronBall. Index 4
        /// allows only CrossIronBall, 5 allows only PairingIronBall, and higher values allow
        /// nothing. Phase 2 shifts each step up by one.
        /// </summary>
        public bool CheckCanUseSkill(BossSkill<global::Prototype.Boss.MagneticBoss.MagneticBoss> bossSkill)
        {
            var indexCondition = Phase switch
            {
                1 => 5,
                2 => 6,
                _ => throw new InvalidOperationException("Invalid Phase")
            };

            if (bossSkill is Skill.PairingIronBall)
                return SkillIndex == indexCondition;

            if (SkillIndex < indexCondition - 1 && bossSkill is not Skill.BossSkillCrossIronBall)
                return true;

            if (SkillIndex == indexCondition - 1 && bossSkill is Skill.BossSkillCrossIronBall)
                return true;

            return false;
        }

        /// <summary>
        /// Filled in Awake with child sprite renderers, inactive ones included, whose material uses
        /// the Entity shader graph.
        /// </summary>
        private readonly List<SpriteRenderer> _spriteRenderers = new();
    }
}
