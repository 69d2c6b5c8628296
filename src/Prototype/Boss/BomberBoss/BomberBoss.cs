/*
 * Runs a server-driven boss that hides on the pillars of a grid map, throws bombs, and only
 * accepts damage while groggy. On server start it takes a map from the network pool, picks a map
 * stage from the remaining health, generates the map with a random seed and hands the map to
 * clients, which attach a pillar HUD under the first active boss health bar. Each server Update it
 * either starts the groggy sequence once no destructible pillars remain, or starts the
 * jump-to-pillar skill when it stands on an empty cell and isn't moving. The groggy sequence
 * reveals the boss, waits, regenerates the map and pops the boss back out on a pillar. Every
 * second physics step, FixedUpdate applies the damage the map collected per cell to the targets
 * standing there, then clears it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Items;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Pool;
using Utils;
using ZLinq;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Prototype.Boss.BomberBoss
{
    public class BomberBoss : BossBase
    {
        [SerializeField] private float flameDamagePerTick = 10;
        /// <summary>
        /// Used only to build _flameDamageScaler in OnStartClient, together with
        /// flameDamagePerTick.
        /// </summary>
        [SerializeField] private int flameTicksPerDamageDouble = 5; // 이 틱 수마다 2배

        [field: SerializeField] public BomberMap Map { get; private set; }
        [SerializeField] private BomberMap mapPrefab;
        [SerializeField] private Transform shootPosition;

        /// <summary>
        /// Grid cell under the boss, recomputed from its world position on every read.
        /// </summary>
        public Vector2Int CurrentMapPosition => Map.GetMapPosition(transform.position);
        /// <summary>
        /// Set only in OnStartClient from the map stage: 6, 8, 12 and 12 for stages 0 to 3. The
        /// regeneration in GoGroggy does not update it.
        /// </summary>
        public int ThrowCount { get; private set; }

        private BomberMove bomberMove;

        [SerializeField] private BomberHud bomberHudPrefab;
        private BomberHud _hudInstance;
        /// <summary>
        /// True while JumpToGroundAndGoGroggy awaits GoGroggy. Update checks it so the sequence
        /// isn't started again before the Groggy state is set.
        /// </summary>
        private bool _isEnteringGroggy;
        private DamageScaler _flameDamageScaler;

        protected override void Awake()
        {
            base.Awake();
            bomberMove = GetComponent<BomberMove>();

            // Registers OnTakeDamage to run on incoming damage before it is applied, which is how
            // the boss stays immune outside groggy.
            CurrentEntity.TakeDamagePreProcessor.AddPreProcessor(OnTakeDamage, true);
        }

        private void OnUseSkill(BossSkillHolder skill)
        {
            // Subscribes on each use, and OnStopSkill unsubscribes itself, so each skill end
            // resets the attack trigger once.
            skill.OnSkillEnd += OnStopSkill;
        }

        private void OnStopSkill(BossSkillHolder skill)
        {
            skill.OnSkillEnd -= OnStopSkill;
            BossAnimator.ResetTrigger(AnimatorHash.TriggerAttack);
        }

        [ServerCallback]
        public override void OnStartClient()
        {
            // Setup runs only where the server is active. Pure clients get the map reference
            // through RpcInitialize instead.
            if (!NetworkServer.active) return;

            base.OnStartClient();

            OnUseSkillEvent += OnUseSkill;
            CurrentEntity.RpcSetIsHide(true, this);
            _flameDamageScaler = new DamageScaler(flameDamagePerTick, flameTicksPerDamageDouble);

            Map = NetworkPoolManager.Get(mapPrefab, null);
            Map.SetBoss(this);

            // Example: 60 of 100 health gives 0.6, which is above 0.5 but not above 0.75, so stage
            // 1 and eight throws. Exactly 0.75 also lands on stage 1 because the tests are strict.
            var healthRatio = CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value;
            var mapStage = healthRatio switch
            {
                > 0.75f => 0,
                > 0.5f => 1,
                > 0.25f => 2,
                _ => 3
            };

            ThrowCount = mapStage switch
            {
                0 => 6,
                1 => 8,
                2 => 12,
                _ => 12,
            };

            // The stage and seed go through the RPC, so each client receives the same inputs for
            // generation.
            var seed = Random.Range(0, int.MaxValue);
            Map.RpcGenerateInitialMap(mapStage, seed);

            // Sent after generation is requested, so clients set the map reference and build their
            // HUD.
            RpcInitialize(Map);
        }

        [ClientRpc]
        private void RpcInitialize(BomberMap map)
        {
            Map = map;
            Map.SetBoss(this);
            // Fire and forget. destroyCancellationToken ends the wait if the boss is destroyed
            // before a health bar appears.
            InitializeHudAsync(map, destroyCancellationToken).Forget();
        }

        private async UniTaskVoid InitializeHudAsync(BomberMap map, System.Threading.CancellationToken cancellationToken)
        {
            Transform parent = null;

            try
            {
                // Polls each frame until the health-bar singleton exists and has an active slider.
                // The first slider becomes the HUD parent.
                await UniTask.WaitUntil(() =>
                    {
                        if (NetworkSingleton<BossHpSlider>.Instance == null) return false;

                        var bossHpSliderElement = NetworkSingleton<BossHpSlider>.Instance.ActiveHpSliders.FirstOrDefault();
                        if (bossHpSliderElement != null)
                        {
                            parent = bossHpSliderElement.transform;
                            return true;
                        }

                        return false;
                    },
                    cancellationToken: cancellationToken);
            }
            catch (OperationCanceledException) { return; }

            if (parent != null)
            {
                _hudInstance = PoolManager.Get(bomberHudPrefab, parent);
                _hudInstance.transform.localScale = Vector3.one; // parent = TopDownCanvas의 자식이므로 global scale이 달라진다. 따라서 로컬 스케일만 1로 설정한다.
                var parentRectTransform = parent.GetComponent<RectTransform>();
                // Shifts the HUD down by the bar's height so it sits just below it. For example, a
                // 40-unit-tall bar puts the HUD at y = -40.
                _hudInstance.transform.localPosition = new Vector3(0, -parentRectTransform.sizeDelta.y, 0);
                _hudInstance.Initialize(map);
            }
        }

        public override void OnStopClient()
        {
            // HUD release runs on every client, ahead of the server-only check, because each
            // client built its own HUD in InitializeHudAsync.
            if (_hudInstance != null)
            {
                PoolManager.Release(_hudInstance.gameObject);
                _hudInstance = null;
            }

            if (!NetworkServer.active) return;

            base.OnStopClient();

            OnUseSkillEvent -= OnUseSkill;
            // Only the server returns the map to the network pool.
            if (Map != null) NetworkPoolManager.Release(Map);
        }

        [ServerCallback]
        private void Update()
        {
            if (!NetworkServer.active) return;
            if (PauseBoss) { return; }

            // No decisions while the map is missing, the boss is dead, or the boss is groggy or
            // entering groggy.
            if (Map == null || CurrentEntity.IsDead || MonsterStateController.HasState(MonsterState.Groggy) || _isEnteringGroggy)
                return;

            // With every destructible pillar broken, the groggy sequence starts. The Groggy state
            // and _isEnteringGroggy checks above stop a second start on later frames.
            if (Map.DestructiblePillarCount == 0)
            {
                JumpToGroundAndGoGroggy().Forget();
                return;
            }

            // Acts only when the boss stands on an empty cell and isn't already moving.
            if (Map.GetElementAtPosition(CurrentMapPosition) != null || BossStatus == BossStatus.Move) return;

            var jumpToPillarSkill = BossSkills.FirstOrDefault(s => s is Skill.JumpToPillar);
            if (jumpToPillarSkill == null) return;

            WhenNotMove();
            // Status is set to Move before the skill starts, so later frames return at the check
            // above until the status changes. GoGroggy ends with Idle, and SetStatus lets other
            // code change it.
            BossStatus = BossStatus.Move;
            jumpToPillarSkill.GoSkill(SearchTarget.TargetEntity);
        }

        private void OnTakeDamage(AttackEvent attackEvent)
        {
            // Overwrites processability for every hit, so damage counts only while the Groggy
            // state is set.
            attackEvent.isProcessable = MonsterStateController.HasState(MonsterState.Groggy);
        }

        [Server]
        private async UniTask JumpToGroundAndGoGroggy()
        {
            if (MonsterStateController.HasState(MonsterState.Groggy) || _isEnteringGroggy)
                return;

            // The finally block clears the flag even when GoGroggy throws on cancellation, so a
            // later frame can try again.
            _isEnteringGroggy = true;

            try
            {
                await GoGroggy();
            }
            finally
            {
                _isEnteringGroggy = false;
            }
        }

        public override void CancelCancellationToken()
        {
            base.CancelCancellationToken();

            // A cancelled groggy wait would skip the map's groggy-end step. It runs here instead,
            // while the IsGroggy animator flag is still set.
            if (BossAnimator.GetBool(AnimatorHash.IsGroggy))
                Map.OnGroggyEnd();
        }

        public override async UniTask GoGroggy()
        {
            // Faces the boss toward the world origin.
            BossWatch.SetWatchDir(Vector3.zero - transform.position);
            OnGroggy();
            bomberMove.CancelMove();

            CurrentEntity.RpcSetIsHide(false, this);
            BossAnimator.SetBool(AnimatorHash.IsGroggy, true);
            Map.OnGroggy();

            // The cast truncates before scaling, so a GroggyTime of 2.7 waits 2000 ms.
            await UniTask.Delay((int)GroggyTime * 1000, cancellationToken: GroggyCancellationTokenSource.Token);

            Map.OnGroggyEnd();
            await UniTask.Delay(500, cancellationToken: GroggyCancellationTokenSource.Token);
            CurrentEntity.RpcSetIsHide(true, this);
            RpcRemoveGroggyEffect();
            BossAnimator.SetBool(AnimatorHash.IsGroggy, false);
            OnGroggyEnd();

            // Waits for the boss to finish going back to its hidden, unpopped state before the map
            // is rebuilt.
            await bomberMove.SetIsPopped(false, GroggyCancellationTokenSource.Token);

            // Reset Order
            if (NetworkServer.active)
            {
                // Same thresholds as on start: a boss at 0.3 health regenerates the map as stage
                // 2.
                var healthRatio = CurrentEntity.Health / CurrentEntity.Stat.MaxHealth.Value;
                var mapStage = healthRatio switch
                {
                    > 0.75f => 0,
                    > 0.5f => 1,
                    > 0.25f => 2,
                    _ => 3
                };

                var seed = Random.Range(0, int.MaxValue);
                Map.RpcGenerateInitialMap(mapStage, seed);
            }

            // hided entity가 새로운 idle상태가 되며 기둥 자리에 다시 생성됨.

            await UniTask.Delay(5000, cancellationToken: GroggyCancellationTokenSource.Token);

            // Pops on the pillar under the boss if the new map has one there. Otherwise it
            // teleports to the nearest pillar first. If there is no pillar at all, the boss stays
            // in place but still pops.
            var pillarUnderBoss = Map.GetElementAtPosition(CurrentMapPosition) as DestructibleBomberPillar;
            if (pillarUnderBoss != null)
            {
                RpcPlayPopAnimation(pillarUnderBoss.CurrentMapPosition);
            }
            else
            {
                var nearestPillar = Map.FindNearestPillar(CurrentMapPosition);
                if (nearestPillar != null)
                {
                    transform.position = Map.GetWorldPosition(nearestPillar.CurrentMapPosition);
                    RpcPlayPopAnimation(nearestPillar.CurrentMapPosition);
                }
            }

            // Status returns to Idle only after the pop completes, which lets Update resume its
            // pillar checks.
            await bomberMove.SetIsPopped(true, GroggyCancellationTokenSource.Token);
            BossStatus = BossStatus.Idle;
        }

        [ClientRpc]
        private void RpcPlayPopAnimation(Vector2Int pillarPosition)
        {
            // Runs on each client and looks the pillar up in that client's map by grid position.
            var element = Map.GetElementAtPosition(pillarPosition);
            if (element is DestructibleBomberPillar destructibleBomberPillar)
            {
                destructibleBomberPillar.animator.SetBool(AnimatorHash.IsPopped, true);
            }
        }

        [Server]
        public virtual void ThrowBomb(Data.Items.Item itemData, Vector2Int position)
        {
            Map.CreateBomb(itemData, position, CurrentEntity, shootPosition.position);
            // Turns the boss toward the target cell, using the grid offset from its own cell. For
            // example, target (5,2) from (3,2) gives (2,0).
            BossWatch.SetWatchDir(position - CurrentMapPosition);
        }

        public void SetStatus(BossStatus status)
        {
            BossStatus = status;
        }


        protected override void TriggerAwakening()
        {
            base.TriggerAwakening();
            // Tripled attack damage also scales the non-flame map damage in FixedUpdate, which
            // multiplies by AttackDamage.
            BossAnimator.SetFloat(AnimatorHash.AttackSpeed, 5);
            CurrentEntity.Stat.AttackDamage.AddStatModifier(new StatModifierMultiplicative(this, 3));
        }

        public async UniTask MoveToMapPosition(Vector2Int targetPosition)
        {
            await bomberMove.MoveToMapPosition(targetPosition);
        }

        public DestructibleBomberPillar MoveToMapPositionImmediately(Vector2Int targetPosition)
        {
            return bomberMove.MoveToMapPositionImmediately(targetPosition);
        }

        private bool _damageTickSkip;

        private void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            // Toggled each physics step, so damage is applied every second step. With a 0.02 s
            // fixed step that is every 0.04 s.
            _damageTickSkip = !_damageTickSkip;
            if (_damageTickSkip) return;

            // Snapshot of the cell and damage pairs the map holds since the last clear.
            var damagePosition = Map.GetDamagingPositions().ToArray();
            // Targets are the boss's attack targets plus living entities whose id is
            // "Entity_Bomb_20", so map damage also reaches those.
            var targets = CurrentEntity.GetAttackTargets().Concat(
                MonoSingleton<EntityManager>.Instance.Entities
                    .OfType<LivingEntity>()
                    .Where(x => x.Data.Id == "Entity_Bomb_20"));
            // Collects the net ids of targets hit by flame this pass. The pooled set is returned
            // when the scope ends.
            using var pool = CollectionPool<HashSet<uint>, uint>.Get(out var hits);

            // Iterates a snapshot, so the entity collection isn't being enumerated while
            // TakeDamage runs.
            foreach (var target in targets.ToArray())
            {
                foreach (var (pos, damage) in damagePosition)
                {
                    if (target == null) continue;
                    // Skips a player whose Item reports not grounded. A player with a null Item
                    // doesn't match this pattern and can still be hit.
                    if (target is Player { Item: { IsGrounded: false } } player) continue;
                    if (target.IsHide && target.Data.Id != "Entity_Bomb_20") continue;
                    // Hidden and invincible targets are skipped unless the damage carries one of
                    // the listed flags. Entities with the "Entity_Bomb_20" id bypass both checks.
                    if (target.IsInvincible && !damage.damageType.HasAnyFlag(DamageType.NormalFlame | DamageType.Trait | DamageType.BackBreak | DamageType.BlueFlame | DamageType.Starvation | DamageType.Toxic | DamageType.NormalPoison | DamageType.IgnoreArmor) && target.Data.Id != "Entity_Bomb_20") continue;

                    // The target must stand on the damaging cell, and rolling players are never
                    // hit.
                    if (Map.GetMapPosition(target.transform.position) != pos) continue;
                    if (target is Player { IsRolling: true }) continue;

                    // Exact equality: only damage typed exactly NormalFlame plus IgnoreInvincible,
                    // as flame floors write it, goes through the per-target scaler.
                    if (damage.damageType == (DamageType.NormalFlame | DamageType.IgnoreInvincible))
                    {
                        hits.Add(target.netId);

                        // Damage comes from the scaler's count for this net id instead of the
                        // cell's own damage value.
                        var dealt = _flameDamageScaler.Tick(target.netId);
                        var attackEvent = new AttackEvent(damage)
                        {
                            damage = dealt
                        };
                        target.TakeDamage(attackEvent);
                    }
                    else
                    {
                        var attackEvent = new AttackEvent(damage);
                        // Example: 10 base damage with AttackDamage 3 after awakening deals 30.
                        attackEvent.damage *= CurrentEntity.Stat.AttackDamage.Value;
                        target.TakeDamage(attackEvent);
                    }
                }
            }

            // Called with the ids hit this pass, even when the set is empty, so the scaler can
            // drop targets that left the flames.
            _flameDamageScaler.PurgeAbsent(hits);

            // Cleared after applying, so the next pass sees only newly written damage.
            Map.ClearDamagingPositions();
        }
    }
}
