/*
 * Plays a one-time drop-in animation for an item. The target is lifted dropHeight above its
 * current position and scaled up, then it falls back while shrinking and brightening. During the
 * fall the entity is invincible and hidden. When it lands, OnDropEvent fires, the optional effect
 * and camera shake play, and both states are lifted. Start runs the animation unless it was
 * already triggered from elsewhere. Awake must have found both the Item and LivingEntity
 * components first.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Serialization;

namespace ItemComponents
{
    public class ItemDropAnimation : MonoBehaviour
    {
        [Header("Effects")] [SerializeField] private Effect dropEffect;

        [SerializeField] SpriteRenderer _spriteRenderer;
        [SerializeField] Transform _target;

        [Header("Drop Settings")] [SerializeField]
        private float dropHeight = 3f;

        [SerializeField] private float dropDuration = 0.8f;
        [SerializeField] private float startScale = 1.5f;
        [SerializeField] private float cameraShakeIntensity = 1.5f;
        [SerializeField] private float cameraShakeDuration = 0.2f;

        /// <summary>
        /// Called when Item is on the ground
        /// </summary>
        [FormerlySerializedAs("OnDropEvent")] public UnityEvent OnDropEvent = new();

        private Item item;
        private LivingEntity livingEntity;
        /// <summary>
        /// Ensures the animation plays only once, whether it is started from Start or from a direct
        /// call.
        /// </summary>
        private bool hasPlayed;

        private void Awake()
        {
            item = GetComponent<Item>();
            livingEntity = GetComponent<LivingEntity>();
        }

        private void Start()
        {
            if (!hasPlayed)
            {
                PlayDropAnimation();
            }
        }

        public void PlayDropAnimation()
        {
            // Does nothing without both components, and in that case leaves the target where it
            // is.
            if (hasPlayed || item == null || livingEntity == null)
                return;

            hasPlayed = true;

            // 현재 위치에서 공중으로 시작
            var groundPosition = _target.transform.position;
            // The current position is taken as the landing point, and the start point is
            // dropHeight above it: 3 units by default.
            var startPosition = groundPosition + Vector3.up * dropHeight;
            _target.position = startPosition;
            _target.localScale = Vector3.one * startScale;

            PlayDropAnimationAsync(startPosition, groundPosition).Forget();
        }

        private async UniTask PlayDropAnimationAsync(Vector3 from, Vector3 to)
        {
            livingEntity.IsInvincible = true;
            livingEntity.IsHide.Active(this);

            // 동시에 실행할 애니메이션들
            LMotion.Create(0.2f, 1f, dropDuration)
                .WithEase(Ease.InQuad)
                .Bind(_spriteRenderer, (value, renderer) =>
                {
                    // A greyscale tint that rises from 0.2 to 1, so the sprite goes from dark to
                    // full brightness as it lands.
                    renderer.color = new Color(value, value, value, 1f);
                });

            LMotion.Create(Vector3.one * startScale, Vector3.one, dropDuration)
                .WithEase(Ease.InQuad)
                .BindToLocalScale(_target);

            // All three motions share the same duration and ease, so awaiting only the position
            // motion waits for the others too.
            await LMotion.Create(from, to, dropDuration)
                .WithEase(Ease.InQuad)
                .BindToPosition(_target);

            // 이벤트 발생
            OnDropEvent?.Invoke();
            if (dropEffect != null)
            {
                // The effect appears at the landing point.
                NetworkSingleton<EffectManager>.Instance.CreateEffect(dropEffect.gameObject, to);
            }

            if (MonoSingleton<ShakeCamera>.Instance != null)
            {
                MonoSingleton<ShakeCamera>.Instance.GoShake(cameraShakeIntensity, cameraShakeDuration);
            }

            // The entity becomes hittable and visible again only after the landing events.
            livingEntity.IsInvincible = false;
            livingEntity.IsHide.DeActive(this);
        }
    }
}
