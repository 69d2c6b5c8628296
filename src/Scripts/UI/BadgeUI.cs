/*
 * Shows one badge in a UI slot. Assigning the Badge property runs ApplyUpgradeData, which sets the
 * icon and binds the badge's name and description streams to text components. When the badge's
 * level is above the level of the networked BadgeHolder, it also shows a level sprite and plays a
 * particle burst sized by the level gap. The text subscriptions live in one DisposableBag that is
 * rebuilt on every assignment, and a language change re-applies the current badge. Shake briefly
 * jitters the icon.
 */
using DG.Tweening;
using R3;
using R3.Triggers;
using Scripts.Data;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

namespace Scripts.UI
{
    public class BadgeUI : MonoBehaviour
    {
        [SerializeField] public Image badgeIconImage;
        [SerializeField] public LanguageText badgeNameText;
        [SerializeField] public TMP_Text badgeDescriptionText;
        [SerializeField] public Image badgeLevelAnimationImage;
        /// <summary>
        /// Indexed by badge level minus one, so a level 3 badge uses element 2.
        /// </summary>
        [SerializeField] public Sprite[] badgeLevelSprites;
        /// <summary>
        /// Indexed the same way as badgeLevelSprites, giving the start colour of the appear
        /// particles for each level.
        /// </summary>
        [SerializeField] public Color[] badgeLevelColors;
        [SerializeField] public ParticleSystem badgeAppearParticleSystem;

        /// <summary>
        /// FormerlySerializedAs keeps values that were saved under the older field name.
        /// </summary>
        [FormerlySerializedAs("BadgeParticleSystem")] [SerializeField]
        public ParticleSystem badgeParticleSystem;


        /// <summary>
        /// Holds the text subscriptions of the current badge. It is disposed and replaced on every
        /// apply and disposed again in OnDestroy.
        /// </summary>
        DisposableBag _disposableBag;

        Badge _badge;

        readonly ReactiveProperty<Badge> _badgeObservable = new(null);

        public Badge Badge
        {
            get => _badge;
            // Assigning the property re-renders the slot through ApplyUpgradeData, so setting the
            // same badge again replays its effects.
            set => ApplyUpgradeData(value);
        }

        /// <summary>
        /// Only badges that are applied while the component is active and enabled reach this
        /// property, and null badges never do.
        /// </summary>
        public ReadOnlyReactiveProperty<Badge> BadgeObservable => _badgeObservable;

        void Awake()
        {
            // Subscribes to the static language event here and unsubscribes in OnDestroy, so the
            // event never calls back into a destroyed component.
            LanguageManager.OnLanguageChanged += OnLanguageUpdate;
        }

        void OnDestroy()
        {
            LanguageManager.OnLanguageChanged -= OnLanguageUpdate;
            _disposableBag.Dispose();
        }

        void OnEnable()
        {
        }

        void ApplyUpgradeData(Badge badge)
        {
            _badge = badge;
            // Disposing the previous bindings first stops the old badge's name and description
            // streams from writing over the new badge's text.
            _disposableBag.Dispose();
            _disposableBag = new DisposableBag();

            // When the component is inactive the badge is stored but not drawn. The next apply,
            // such as one from a language change, draws it.
            if (!isActiveAndEnabled)
                return;

            // A null badge clears the visible fields and returns before the observable is set, so
            // BadgeObservable keeps its previous value.
            if (_badge == null)
            {
                if (badgeIconImage != null)
                    badgeIconImage.sprite = null;

                if (badgeNameText != null)
                    badgeNameText.Target.text = string.Empty;

                if (badgeDescriptionText != null)
                    badgeDescriptionText.text = string.Empty;

                if (badgeLevelAnimationImage != null)
                    badgeLevelAnimationImage.sprite = null;

                return;
            }

            if (badgeIconImage != null)
                badgeIconImage.sprite = _badge.Data.Icon.Value;

            if (badgeNameText != null)
                _badge.BadgeName.SubscribeToText(badgeNameText.Target).AddTo(ref _disposableBag);

            if (badgeDescriptionText != null)
                _badge.BadgeDescription.SubscribeToText(badgeDescriptionText).AddTo(ref _disposableBag);

            // Hides and clears the level effects before deciding whether to show them, so a
            // re-apply never leaves a stale sprite or stale particles.
            if (badgeLevelAnimationImage != null)
                badgeLevelAnimationImage.gameObject.SetActive(false);

            if (badgeAppearParticleSystem != null)
            {
                badgeAppearParticleSystem.gameObject.SetActive(false);
                badgeAppearParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // Effects play only when the badge is above the holder's current level. For example, a
            // level 3 badge with the holder at 1 qualifies, and a level 1 badge does not.
            if (_badge.Data.Level > NetworkSingleton<BadgeHolder>.Instance.Level)
            {
                // The Level > 0 check keeps the sprite index from becoming -1.
                if (badgeLevelAnimationImage != null && _badge.Data.Level > 0)
                {
                    badgeLevelAnimationImage.gameObject.SetActive(true);
                    badgeLevelAnimationImage.sprite = badgeLevelSprites[_badge.Data.Level - 1];
                }

                if (badgeAppearParticleSystem != null)
                {
                    badgeAppearParticleSystem.gameObject.SetActive(true);
                    var main = badgeAppearParticleSystem.main;
                    main.startColor = badgeLevelColors[_badge.Data.Level - 1];

                    // The level gap scales the burst. With badge level 3 and holder level 1 the
                    // gap is 2, so each burst emits 10 particles.
                    var deltaLevel = _badge.Data.Level - NetworkSingleton<BadgeHolder>.Instance.Level;

                    var emission = badgeAppearParticleSystem.emission;
                    emission.enabled = true;
                    // One burst at time 0 with 5 × gap particles, repeated for 2 cycles spaced 1
                    // second apart.
                    emission.SetBursts(new[]
                    {
                        new ParticleSystem.Burst(0, 5 * deltaLevel, 2, 1)
                    });
                    badgeAppearParticleSystem.Play();
                }
            }

            _badgeObservable.Value = badge;
        }

        void OnLanguageUpdate()
        {
            ApplyUpgradeData(_badge);
        }


        /// <summary>
        /// Shakes the icon and then eases it back to the anchored position captured before the
        /// shake, so the icon does not drift.
        /// </summary>
        public void Shake()
        {
            if (badgeIconImage == null)
                return;

            var originalPosition = badgeIconImage.rectTransform.anchoredPosition;
            // The shake lasts 0.17 s with strength 5 on x and y, vibrato 20 and randomness 80.
            // SetUpdate(true) runs it independent of Time.timeScale, so it also plays while the
            // game is paused.
            badgeIconImage.rectTransform
                .DOShakeAnchorPos(0.17f, new Vector3(5, 5, 0), 20, 80, false)
                .SetUpdate(true)
                .SetEase(Ease.InSine)
                .OnComplete(() => { badgeIconImage.rectTransform
                    .DOAnchorPos(originalPosition, 0.05f)
                    .SetUpdate(true)
                    .SetEase(Ease.InSine); });
        }
    }
}
