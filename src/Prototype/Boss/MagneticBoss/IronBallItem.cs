/*
 * A networked iron ball that the magnetic boss moves around and that damages players while it
 * hovers at attack height. When a client starts, the ball registers itself with the current boss
 * if that boss is a MagneticBoss, and it unregisters when the client stops. The boss is set
 * through Initialize, and the server relays it to clients by RPC. MoveAsync and HoverMoveAsync
 * tween the ball with LitMotion awaited as UniTasks. Hovering lifts the sprite toward HoverHeight
 * and then settles it at HoverAttackHeight, where Update deals damage, until ResetItemDangerState
 * lowers it to zero. IsMoving is shared between these methods and scales the damage.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using VirtualSpaceCore.Object.CommonScripts.Core;
using ZLinq;

namespace Prototype.Boss.MagneticBoss
{
    public class IronBallItem : NetworkBehaviour
    {
        /// <summary>
        /// Awake reads index 0 and GetCurrentSprite takes the first enabled entry, so the array
        /// must hold at least one assigned renderer.
        /// </summary>
        [SerializeField] public SpriteRenderer[] spriteRenderers = new SpriteRenderer[1];
        [SerializeField] private Material dangerousMaterial;
        [SerializeField] private GameObject aroundEffect;
        [SerializeField] private float readyDuration = 1f;
        [SerializeField] private AnimationCurve readyCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [SerializeField] private AnimationCurve hoverCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);
        [SerializeField] private AnimationCurve hoverMoveCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
        [SerializeField] private SpriteRenderer fakeOutlineSpriteRenderer;
        [SerializeField] private CustomNetworkAnimator animator;
        [SerializeField, Tooltip("피해 반경(미터)")] private float damageRadius = 1.5f;
        /// <summary>
        /// Default travel speed for MoveAsync when no override is passed; HoverMoveAsync uses its
        /// own fixed speed instead.
        /// </summary>
        [SerializeField, Tooltip("최대 속도로 가정할 속도(미터/초)")]
        private float speed = 15f;

        [SerializeField] private Transform centerTransform;

        private Material _originalMaterial;
        private Material _dangerousMaterial;
        private MagneticBoss _boss;

        [NonSerialized] public Item Item;
        public BreakHandle BreakHandle;

        private readonly CyvaVan.Util.LazyResource<GameObject> _ironBallHoverEffectPrefab =
            new ("IronBallHoverEffect");

        /// <summary>
        /// Set true at the start of MoveAsync and cleared only by OnEnable, OnStartClient and the
        /// end of ResetItemDangerState, so it stays true after a move finishes.
        /// </summary>
        public bool IsMoving;

        /// <summary>
        /// Sprite local heights: HoverHeight is the peak of the hover rise, and HoverAttackHeight
        /// is the only height at which Update applies damage.
        /// </summary>
        private const float HoverHeight = 5f;
        private const float HoverDuration = 1.4f;
        private const float HoverAttackHeight = 0.5f;

        /// <summary>
        /// Resets the colour and movement flag each time the object is enabled, so a reactivated
        /// ball starts gray and deals reduced damage.
        /// </summary>
        private void OnEnable()
        {
            IsMoving = false;
            foreach (var sr in spriteRenderers)
            {
                sr.color = Color.gray;
            }
        }

        public void Awake()
        {
            _originalMaterial = spriteRenderers[0].sharedMaterial;
            _dangerousMaterial = Instantiate(dangerousMaterial);
            // The integer Random.Range upper bound is exclusive, so with 3 renderers the animator
            // gets 0, 1 or 2.
            animator.SetInteger(AnimatorHash.Sprite, UnityEngine.Random.Range(0, spriteRenderers.Length));

            Item = GetComponent<Item>();
            BreakHandle = GetComponent<BreakHandle>();
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            if (BossBase.Instance is MagneticBoss magnetBoss)
            {
                magnetBoss.RegisterIronBall(this);
            }

            IsMoving = false;
        }

        public override void OnStopClient()
        {
            base.OnStopClient();

            if (BossBase.Instance is MagneticBoss magnetBoss)
            {
                magnetBoss.UnregisterIronBall(this);
            }

            foreach (var sr in spriteRenderers)
            {
                sr.color = Color.gray;
            }
        }

        public void Initialize(MagneticBoss boss)
        {
            _boss = boss;
            // Only the server sends the RPC; a call on a pure client just sets its local field.
            if (NetworkServer.active) RpcInitialize(_boss);
        }

        [ClientRpc]
        private void RpcInitialize(MagneticBoss boss)
        {
            // On a host the server-side Initialize has already set _boss.
            if (NetworkServer.active) return;

            _boss = boss;
        }

        private void OnDestroy()
        {
            if (_dangerousMaterial) Destroy(_dangerousMaterial);
        }

        private void Update()
        {
            // Runs before the boss check, so the fake outline tracks the visible sprite even
            // before Initialize.
            fakeOutlineSpriteRenderer.sprite = GetCurrentSprite();
            if (_boss == null) return;

            // Damage is skipped while the sprite rises toward HoverHeight, descends, or resets
            // toward zero; only the settled 0.5 height counts.
            if (!Mathf.Approximately(Item.itemSpriteTransform.localPosition.y, HoverAttackHeight))
            {
                return;
            }

            // The value returned by the range query is disposed when Update exits, so players must
            // not be kept past this frame.
            using var _ = _boss.CurrentEntity.GetAttackTargetsInRange(_boss.CurrentEntity.AttackTargets,
                damageRadius, out var players, centerTransform.position);

            foreach (var player in players)
            {
                if (player.IsInvincible) continue;
                ProcessPlayerDamage(player);
            }
        }

        private void ProcessPlayerDamage(LivingEntity livingEntity)
        {
            // Damage is applied only by the instance that owns the entity, so each client handles
            // hits on its own player.
            if (!livingEntity.isOwned) return;
            if (_boss != null && !_boss.CurrentEntity.CanAttack(livingEntity)) return;

            var attackEventBuilder = _boss?.GetAttackEvent(Vector3.zero);

            if (attackEventBuilder == null)
            {
                return;
            }

            // With a built damage of 20, a moving ball deals 20 and a resting one deals 2.
            var baseDamage = attackEventBuilder.Build().damage * (IsMoving ? 1f : 0.1f);
            // Knockback points from the ball's sprite to the player's centre, pushing the player
            // away.
            var attackData = attackEventBuilder.SetDamage(baseDamage)
                .SetDirection((livingEntity.CenterPos - (Vector2)Item.itemSpriteTransform.position).normalized)
                .SetKnockBackTime(0.2f)
                .SetStrength(2f)
                .Build();

            livingEntity.TakeDamage(attackData);
        }


        private Sprite GetCurrentSprite()
        {
            return spriteRenderers
                .AsValueEnumerable()
                .First(sr => sr.enabled).sprite;
        }

        public async UniTask MoveAsync(Vector2 position, CancellationToken token,
            AnimationCurve curve = null, float? speedOverride = null, bool setDangerBefore = true,
            bool resetDangerAfter = true, float readyDelay = 0f)
        {
            // Duration comes from the straight-line distance before the wind-up, e.g. 30 m at 15
            // m/s gives 2 s, even though the wind-up adds a metre to the actual path.
            var targetPosition = (Vector3)position;
            var speed = speedOverride ?? this.speed;
            var duration = Vector3.Distance(transform.position, targetPosition) / speed;
            var direction = (targetPosition - transform.position).normalized;
            var startPosition = transform.position;
            IsMoving = true;

            // Wind-up pulls the ball one unit back against the travel direction; LerpUnclamped
            // lets an overshooting readyCurve push past that point.
            await LMotion
                .Create(0f, 1f, readyDuration)
                .WithEase(readyCurve)
                .Bind(transform, (value, t) =>
                {
                    t.position = Vector3.LerpUnclamped(startPosition, startPosition - direction, value);
                })
                .ToUniTask(token);

            if (readyDelay > 0f)
            {
                await UniTask.WaitForSeconds(readyDelay, false, PlayerLoopTiming.Update, token);
            }

            // Starts from wherever the wind-up left the ball, not from startPosition.
            var builder = LMotion
                .Create(transform.position, targetPosition, duration);
            // A null curve falls back to linear easing.
            builder = curve != null ? builder.WithEase(curve) : builder.WithEase(Ease.Linear);
            var motion = builder
                .Bind(transform, (pos, t) => t.position = pos);
            await motion.ToUniTask(token);
        }

        public async UniTask ResetItemDangerState(CancellationToken token)
        {
            // This captures the whole local position and tweens it back to zero. That lowers the
            // ball below HoverAttackHeight and ends damage before IsMoving is cleared.
            var originalPosition = Item.itemSpriteTransform.localPosition;
            animator.SetBool(AnimatorHash.IsHovered, false);
            animator.SetBool(AnimatorHash.IsDangerous, false);
            // Lowering begins only after this short pause, once the hover and danger flags are
            // cleared.
            await UniTask.Delay(TimeSpan.FromSeconds(0.2f), false, PlayerLoopTiming.Update, token);
            await LMotion
                .Create(originalPosition, Vector3.zero, 0.7f)
                .WithEase(Ease.OutCubic)
                .BindToLocalPosition(Item.itemSpriteTransform)
                .ToUniTask(token);
            IsMoving = false;
            // Spawns the hover effect where the ball landed, after the sprite is back at zero
            // height.
            NetworkSingleton<EffectManager>.Instance.CreateEffect(
                _ironBallHoverEffectPrefab.Value.gameObject,
                transform.position);
        }

        /// <summary>
        /// Enables damage by settling the sprite at HoverAttackHeight over 0.35 s; Update starts
        /// hitting players only once the tween reaches that height.
        /// </summary>
        public async UniTask SetAnimatorDangerousState(CancellationToken token)
        {
            animator.SetBool(AnimatorHash.IsDangerous, true);
            await LMotion
                .Create(Item.itemSpriteTransform.localPosition,
                    Vector3.up * HoverAttackHeight, 0.35f)
                .WithEase(Ease.OutCubic)
                .BindToLocalPosition(Item.itemSpriteTransform)
                .ToUniTask(token);
        }

        public async UniTask HoverMoveAsync(Vector2 position, CancellationToken token, float? speedOverride = null)
        {
            var targetPosition = (Vector3)position;
            // With a fixed 12 m/s, a 12 m hover move lasts 0.7 + 1 = 1.7 s for both the rise and
            // the travel.
            var speed = 12f; // 고정된 속도 12m/s
            var distance = Vector3.Distance(transform.position, targetPosition);
            var duration = 0.7f + distance / speed;
            try
            {
                animator.SetBool(AnimatorHash.IsHovered, true);
                await UniTask.Delay(TimeSpan.FromSeconds(0.2f), false, PlayerLoopTiming.Update, token);
                // 위로 떠오르기 애니메이션 (duration 사용)
                var originalY = Item.itemSpriteTransform.localPosition.y; // 현재 y값 저장

                // LMotion으로 y값 변화 (x, z는 0 고정, y만 변화)
                LMotion.Create(0f, 1f, duration)
                    .WithEase(hoverCurve)
                    .Bind(x =>
                    {
                        // The rise is fired and forgotten so it runs alongside the move for the
                        // same duration, lifting from the current y to HoverHeight while x and z
                        // are held at zero.
                        var newY = Mathf.Lerp(originalY, HoverHeight, x);
                        Item.itemSpriteTransform.localPosition = new Vector3(0f, newY, 0f);
                    })
                    .ToUniTask(token)
                    .Forget();

                // 이동 애니메이션 (계산된 duration 사용)
                var motion = LMotion
                    .Create(transform.position, targetPosition, duration)
                    .WithEase(hoverMoveCurve)
                    .Bind(transform, (pos, t) => t.position = pos);
                await motion.ToUniTask(token);
                // After arriving, the sprite drops from about HoverHeight to HoverAttackHeight,
                // which starts damage.
                await SetAnimatorDangerousState(token);
            }
            catch (Exception e)
            {
                // Every exception, cancellation included, is logged and swallowed, so an awaiting
                // caller continues normally even when the token is cancelled.
                Debug.LogException(e);
            }
        }

        public async UniTask ChangeColorAsync(Color color, CancellationToken token = default, float duration = 1f)
        {
            // Each renderer's colour tween runs unawaited; the method instead waits the same
            // duration, so it returns when all tweens should have finished.
            foreach (var sr in spriteRenderers)
            {
                LMotion
                    .Create(sr.color, color, duration)
                    .BindToColor(sr)
                    .ToUniTask(token)
                    .Forget();
            }

            await UniTask.Delay(TimeSpan.FromSeconds(duration), false, PlayerLoopTiming.Update, token);
        }

        private void OnDrawGizmosSelected()
        {
            if (Item == null) Item = GetComponent<Item>();

            Gizmos.color = Color.red;

            // Draws the same radius and centre that Update uses for its target query.
            Gizmos.DrawWireSphere(centerTransform.position, damageRadius);
        }
    }
}
