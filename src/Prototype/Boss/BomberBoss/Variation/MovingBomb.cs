/*
 * A pooled enemy that acts on the server as a one-shot bomb: it waits until a living player is
 * within detectionRange grid cells, chases that player, ignites, then stops and fires its attack
 * once. Ignition happens at once when the player is within igniteDistance; otherwise it comes
 * during the chase after chaseTime seconds or when the search target is within chaseDistance. The
 * flags _isIgnited, _isChasing and _hasStopped make each stage happen once, and OnSpawned resets
 * them for reuse. Ignition effects reach clients through RpcOnIgnite, and explosion damage from
 * other sources is blocked.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;

namespace Prototype.Boss.BomberBoss.Variation
{
    public class MovingBomb : Enemy
    {
        [Header("MovingBomb Settings")]
        [SerializeField] private float detectionRange = 5f;
        [SerializeField] private float chaseDistance = 1f;
        [SerializeField] private float igniteDistance = 2f;
        /// <summary>
        /// Seconds of chasing after which the bomb ignites even if it never reached the target.
        /// </summary>
        [SerializeField] private float chaseTime = 3f;
        
        [Header("Visual & Sound")]
        [SerializeField] private GameObject bombEffectPrefab;
        [SerializeField] private SoundEnum bombSound = SoundEnum.BombIgnite;
        
        /// <summary>
        /// Falls back to (0,0) when no map was found.
        /// </summary>
        private Vector2Int CurrentMapPosition => _map != null ? _map.GetMapPosition(transform.position) : Vector2Int.zero;
        
        private BomberMap _map;
        private Animator _animator;
        private CustomNetworkAnimator _networkAnimator;
        private SoundObject _soundObject;

        private bool _isIgnited;
        private bool _isChasing;
        private bool _hasStopped;
        /// <summary>
        /// Grows only while the bomb is chasing, not yet stopped and not yet ignited; Ignite and
        /// OnSpawned reset it.
        /// </summary>
        private float _igniteTimer;
        
        private static readonly int AttackTriggerHash = Animator.StringToHash("Attack");

        protected override void Awake()
        {
            base.Awake();
            _animator = GetComponentInChildren<Animator>();
            if (_animator != null)
                _networkAnimator = _animator.GetComponent<CustomNetworkAnimator>();
                
            _map = FindAnyObjectByType<BomberMap>();
        }

        protected override void Start()
        {
            base.Start();
            // The bomb stays still until Chase releases it.
            if (Movement != null)
                Movement.IsStopped = true;
            
            LivingEntity.TakeDamagePreProcessor.AddPreProcessor(IgnoreExplosionDamage, true);
        }

        /// <summary>
        /// Nothing runs in the inherited attack loop; the attack is fired from StopChasing instead.
        /// </summary>
        protected override UniTask AttackLoop(CancellationToken cancellationToken)
        {
            return UniTask.CompletedTask;
        }

        private void IgnoreExplosionDamage(AttackEvent attackEvent)
        {
            // The bomb's own attacks pass unchanged, while any other damage flagged Explosion is
            // marked not processable.
            if (attackEvent.attacker == LivingEntity)
                return;
            
            if (attackEvent.damageType.HasAnyFlag(DamageType.Explosion))
                attackEvent.isProcessable = false;
        }

        private void Update()
        {
            if (!NetworkServer.active)
                return;

            if (LivingEntity.IsDead)
                return;

            // 맵 시스템 확인
            if (_map == null)
                return;

            // 엔티티가 지상에 있지 않으면 실행하지 않음
            if (!LivingEntity.IsGroundedEntity)
                return;

            // The scan repeats every frame until ignition, so Chase is called again during a chase
            // and can ignite as soon as a player comes within igniteDistance.
            if (!_isIgnited)
            {
                CheckForPlayerInRange();
            }

            if (_isChasing && !_hasStopped && !_isIgnited)
            {
                _igniteTimer += Time.deltaTime;
                
                // With the default values, ignition comes after 3 seconds of chasing or once the
                // target is within 1 cell, whichever happens first, unless Chase has already
                // ignited the bomb.
                if (_igniteTimer >= chaseTime || IsCloseToPlayer())
                {
                    Ignite();
                    StopChasing();
                }
            }
        }
        
        private void CheckForPlayerInRange()
        {
            if (_map == null)
                return;

            var myMapPos = CurrentMapPosition;

            // Players are checked in PlayerManager.Players order and the first living one in range
            // wins; missing or dead players are skipped.
            foreach (var playerController in PlayerManager.Players)
            {
                if (playerController.Player == null)
                    continue;

                Player player = playerController.Player;

                if (player.IsDead)
                    continue;

                var playerMapPos = _map.GetMapPosition(player.transform.position);
                float distance = Vector2Int.Distance(myMapPos, playerMapPos);
                
                if (distance <= detectionRange)
                {
                    Chase(player);
                    break;
                }
            }
        }

        [Server]
        private void Chase(Player player)
        {
            // 매우 가까이 있으면 바로 추격 종료하고 점화
            if (!_isIgnited && Vector2Int.Distance(CurrentMapPosition, _map.GetMapPosition(player.transform.position)) <= igniteDistance)
            {
                if (!_isChasing)
                {
                    // The player becomes the target only when no chase has set one, so an ignition
                    // mid-chase keeps the existing target.
                    SearchTarget?.SetTarget(player, true);
                }

                Ignite();
                StopChasing();
                return;
            }

            if (_isChasing)
                return;

            _isChasing = true;

            if (SearchTarget != null)
            {
                SearchTarget.SetTarget(player, true);
            }
            
            if (Movement != null)
            {
                Movement.IsStopped = false;
            }
        }

        [Server]
        private void Ignite()
        {
            // Both Chase and Update can call this, and the flag makes a second call return without
            // sending another RPC.
            if (_isIgnited)
                return;

            _isIgnited = true;
            _igniteTimer = 0f;
            
            // Sends the sound, effect and text handling to every client.
            RpcOnIgnite();
        }
        
        [ClientRpc]
        private void RpcOnIgnite()
        {
            // 사운드 효과
            _soundObject = MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            {
                SoundEnum = bombSound,
                Position = transform.position,
                Volume = 0.2f,
                MinDistance = 0.2f,
                MaxDistance = 8f,
                FollowTarget = transform,
                IsFollowTarget = true,
                IsRandomPitch = false
            });
            
            // 이펙트 효과
            if (bombEffectPrefab != null)
            {
                // The referenced object is toggled in place rather than instantiated; OnSpawned
                // and OnDespawned switch it off again.
                bombEffectPrefab.SetActive(true);
            }
            
            // NpcText
            if (NetworkServer.active)
            {
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(transform.position, new LanguageNetworkString("NPC_Ignite"), 1f, NPCTextType.Shout);
            }
        }

        /// <summary>
        /// Measures against the search target rather than the player first detected, and returns
        /// false when there is no map or no target.
        /// </summary>
        private bool IsCloseToPlayer()
        {
            if (_map == null)
                return false;

            if (SearchTarget.TargetEntity == null)
                return false;

            var myMapPos = CurrentMapPosition;
            var playerMapPos = _map.GetMapPosition(SearchTarget.TargetEntity.transform.position);
            float distance = Vector2Int.Distance(myMapPos, playerMapPos);

            return distance <= chaseDistance;
        }

        [Server]
        private void StopChasing()
        {
            // Runs once per spawn: it stops movement on the spot, switches to the attacking
            // animation and fires the attack action.
            if (_hasStopped)
                return;

            _hasStopped = true;
            _isChasing = false;

            if (Movement != null)
            {
                Movement.IsStopped = true;
                Movement.SetDestination(transform.position);
            }

            if (NetworkServer.active)
            {
                MovementAnimation.OnIsAttackingChanged(true);
            }

            if (Attack != null)
            {
                MonsterAttack.ExecuteAttackAction();
            }
        }

        public override void OnSpawned()
        {
            base.OnSpawned();
            _isIgnited = false;
            _isChasing = false;
            _hasStopped = false;
            _igniteTimer = 0f;

            if (Movement != null)
                Movement.IsStopped = true;

            if (bombEffectPrefab != null)
                bombEffectPrefab.SetActive(false);

            if (_map == null)
            {
                _map = FindAnyObjectByType<BomberMap>();
            }

            if (_animator != null)
            {
                _animator.Rebind();
            }
        }

        public override void OnDespawned()
        {
            base.OnDespawned();
            
            // Stops the ignition sound, which follows the bomb's transform, when the bomb is
            // despawned.
            if (_soundObject != null)
            {
                _soundObject.StopSound(true, 0.5f);
                _soundObject = null;
            }
            
            if (bombEffectPrefab != null)
            {
                bombEffectPrefab.SetActive(false);
            }
        }

        private void OnDestroy()
        {
            // Repeats OnDespawned's sound cleanup for a bomb that is destroyed without being
            // despawned.
            if (_soundObject != null)
            {
                _soundObject.StopSound(true, 0.5f);
                _soundObject = null;
            }
        }
    }
}
