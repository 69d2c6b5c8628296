/*
 * Shows one stigma in a UI slot in the same way as the badge slot. Assigning Stigma runs
 * ApplyUpgradeData, which sets the icon, binds the localized name and description streams to text,
 * and resets the appear particles. It replays those particles only for GreatAngel roulette
 * stigmas. Subscriptions are kept in a DisposableBag that is rebuilt on each assignment, and
 * language changes re-apply the current stigma.
 */
using DG.Tweening;
using R3;
using R3.Triggers;
using Data.Stigma;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using StigmaData = Data.Stigma.Stigma;

namespace Scripts.UI
{
    public class StigmaDataUI : MonoBehaviour
    {
        [SerializeField] public Image stigmaIconImage;

        [SerializeField] public LanguageText stigmaNameText;

        [SerializeField] public TMP_Text stigmaDescriptionText;

        [SerializeField] public ParticleSystem stigmaAppearParticleSystem;

        DisposableBag _disposableBag;

        StigmaData _stigma;

        readonly ReactiveProperty<StigmaData> _stigmaObservable = new(null);

        public StigmaData Stigma
        {
            get => _stigma;
            // The setter re-renders through ApplyUpgradeData instead of only storing the value.
            set => ApplyUpgradeData(value);
        }

        /// <summary>
        /// Only non-null stigmas applied while the component is active are published here.
        /// </summary>
        public ReadOnlyReactiveProperty<StigmaData> StigmaObservable => _stigmaObservable;

        void Awake()
        {
            LanguageManager.OnLanguageChanged += OnLanguageUpdate;
        }

        void OnDestroy()
        {
            LanguageManager.OnLanguageChanged -= OnLanguageUpdate;
        }

        void ApplyUpgradeData(StigmaData stigma)
        {
            _stigma = stigma;
            // Drops the previous stigma's text subscriptions before binding the new one, so stale
            // text cannot overwrite the new values.
            _disposableBag.Dispose();
            _disposableBag = new DisposableBag();

            // While inactive, the stigma is stored without drawing it and StigmaObservable is left
            // unchanged.
            if (!isActiveAndEnabled)
                return;

            // A null stigma blanks the icon and texts and returns before the observable is
            // updated, so the observable keeps the last non-null stigma.
            if (_stigma == null)
            {
                if (stigmaIconImage != null)
                    stigmaIconImage.sprite = null;

                if (stigmaNameText != null)
                    stigmaNameText.Target.text = string.Empty;

                if (stigmaDescriptionText != null)
                    stigmaDescriptionText.text = string.Empty;

                return;
            }

            if (stigmaIconImage != null)
                stigmaIconImage.sprite = _stigma.Icon.Value;

            if (stigmaNameText != null)
                _stigma.StigmaName.SubscribeToText(stigmaNameText.Target).AddTo(ref _disposableBag);

            if (stigmaDescriptionText != null)
                _stigma.StigmaDescription.SubscribeToText(stigmaDescriptionText).AddTo(ref _disposableBag);

            // Stops and clears the particles on every apply, so a re-apply only shows them again
            // through the GreatAngel branch.
            if (stigmaAppearParticleSystem != null)
            {
                stigmaAppearParticleSystem.gameObject.SetActive(false);
                stigmaAppearParticleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // GreatAngel stigmas switch the particle effect on. Every other roulette type leaves
            // it hidden.
            if (_stigma.RouletteType == RouletteType.GreatAngel)
            {
                SetGreatAngel();
            }

            _stigmaObservable.Value = stigma;
        }

        /// <summary>
        /// This method is public and does not check the stigma type, so other code can start the
        /// effect directly.
        /// </summary>
        public void SetGreatAngel()
        {
            if (stigmaAppearParticleSystem != null)
            {
                stigmaAppearParticleSystem.gameObject.SetActive(true);
                stigmaAppearParticleSystem.Play();
            }
        }

        void OnLanguageUpdate()
        {
            // Re-applies the stored stigma so that language-dependent content is rebound after a
            // language change.
            ApplyUpgradeData(_stigma);
        }

        public void Shake()
        {
            if (stigmaIconImage == null) return;

            var originalPosition = stigmaIconImage.rectTransform.anchoredPosition;
            // Uses the same shake as the badge slot: 0.17 s, strength 5, vibrato 20, randomness
            // 80, unaffected by timeScale. It then takes 0.05 s to return to the original
            // position.
            stigmaIconImage.rectTransform
                .DOShakeAnchorPos(0.17f, new Vector3(5, 5, 0), 20, 80, false)
                .SetUpdate(true)
                .SetEase(Ease.InSine)
                .OnComplete(() =>
                {
                    stigmaIconImage.rectTransform
                        .DOAnchorPos(originalPosition, 0.05f)
                        .SetUpdate(true)
                        .SetEase(Ease.InSine);
                });
        }
    }
}
