/*
 * Displays one stigma as a card: it sets the icon and a type-based background, binds the name,
 * description and condition texts to reactive sources, and drives an Animator for show, hide,
 * shake and hover. Assigning the Stigma property runs ApplyStigma. If the object is active,
 * ApplyStigma binds the texts at once; otherwise it sets _needsResubscribe so that OnEnable does
 * the binding later. All text subscriptions live in _disposableBag, which is disposed on
 * reassignment, on hide and on destroy. Each show logs a StigmaLog with isApplying true, and each
 * hide logs one with false.
 */
using Data.Stigma;
using CyvaVan.GameLog;
using LitMotion;
using LitMotion.Extensions;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Scripts.UI
{
    public class StigmaUI : MonoBehaviour
    {
        /// <summary>
        /// Every serialized reference below is null-checked before use, so a prefab may leave any
        /// of them empty.
        /// </summary>
        [SerializeField] public Image stigmaIconImage;
        [SerializeField] public Image stigmaBackgroundImage;
        [SerializeField] public LanguageText stigmaNameText;
        [SerializeField] public TMP_Text stigmaDescriptionText;

        [SerializeField] private TMP_Text conditionText;

        [SerializeField] private Sprite _angelBackground;
        [SerializeField] private Sprite _devilBackground;

        private DisposableBag _disposableBag;

        /// <summary>
        /// Apply effects are toggled in place, while disable effects are cloned through
        /// EffectManager.
        /// </summary>
        [SerializeField] private GameObject _angelApplyEffect;
        [SerializeField] private GameObject _devilApplyEffect;
        [SerializeField] private GameObject _angelDisableEffect;
        [SerializeField] private GameObject _devilDisableEffect;

        private Animator _animator;
        /// <summary>
        /// Holds the type of the last non-null stigma. Assigning null does not reset it, so
        /// HideEffect still plays the previous type's effect.
        /// </summary>
        private StigmaType _type;

        /// <summary>
        /// Set when a stigma is assigned while this object is inactive, and consumed by OnEnable.
        /// </summary>
        private bool _needsResubscribe;

        Stigma.Stigma _stigma;
        /// <summary>
        /// The setter always runs ApplyStigma, so assigning the same instance again replays the
        /// show animation, the log and the rebinding.
        /// </summary>
        public Stigma.Stigma Stigma
        {
            get => _stigma;
            set => ApplyStigma(value);
        }

        private void Awake()
        {
            _animator = GetComponent<Animator>();
        }

        private void OnEnable()
        {
            // The flag is cleared here, so each deferred assignment is replayed once. Re-enabling
            // after HideStigmaUI does not rebind, because the flag stays false.
            if (_needsResubscribe && _stigma != null)
            {
                _needsResubscribe = false;
                _animator.SetTrigger(AnimatorHash.Show);
                GameLogger.LogLocal(new StigmaLog
                {
                    Type = _stigma.Data.Type,
                    NameId = _stigma.Data.NameId,
                    isApplying = true,
                });
                SetupSubscriptions();
            }
        }

        private void ApplyStigma(Stigma.Stigma stigma)
        {
            _stigma = stigma;

            // 新しい_stigmaで購読を再構築する
            _disposableBag.Dispose();
            _disposableBag = new();

            // A null stigma blanks every visual directly, since no subscriptions remain; it
            // triggers no animation and writes no log.
            if (_stigma == null)
            {
                if (stigmaIconImage != null)
                {
                    stigmaIconImage.sprite = null;
                }

                if (stigmaBackgroundImage != null)
                {
                    stigmaBackgroundImage.sprite = null;
                }

                if (stigmaNameText != null)
                {
                    stigmaNameText.Target.text = string.Empty;
                }

                if (stigmaDescriptionText != null)
                {
                    stigmaDescriptionText.text = string.Empty;
                }

                if (conditionText != null)
                {
                    conditionText.text = string.Empty;
                }
                return;
            }

            _type = _stigma.Data.Type;

            if (stigmaIconImage != null)
            {
                // The icon value is read once rather than subscribed, so later icon changes show
                // only after the next assignment.
                stigmaIconImage.sprite = _stigma.Data.Icon.Value;
            }

            if (stigmaBackgroundImage != null)
            {
                // Types other than Angel and Devil get a null background sprite.
                stigmaBackgroundImage.sprite = _stigma.Data.Type switch
                {
                    StigmaType.Angel => _angelBackground,
                    StigmaType.Devil => _devilBackground,
                    _ => null,
                };
            }

            // While inactive, the Animator trigger and the subscriptions are skipped and deferred
            // to OnEnable.
            if (isActiveAndEnabled)
            {
                _animator.SetTrigger(AnimatorHash.Show);
                GameLogger.LogLocal(new StigmaLog
                {
                    Type = _stigma.Data.Type,
                    NameId = _stigma.Data.NameId,
                    isApplying = true,
                });
                SetupSubscriptions();
            }
            else
            {
                _needsResubscribe = true;
            }
        }

        private void SetupSubscriptions()
        {
            if (_stigma == null)
            {
                return;
            }

            // Reached from both ApplyStigma and OnEnable; recreating the bag here drops any
            // subscription left from an earlier binding.
            _disposableBag.Dispose();
            _disposableBag = new();

            if (stigmaNameText != null)
            {
                _stigma.Data.StigmaName.SubscribeToText(stigmaNameText.Target).AddTo(ref _disposableBag);
            }

            if (stigmaDescriptionText != null)
            {
                _stigma.StigmaDescription.SubscribeToText(stigmaDescriptionText).AddTo(ref _disposableBag);
            }

            if (conditionText != null)
            {
                // ConditionStateString wins over ConditionString; when both are null the text is
                // blanked so no stale condition stays visible.
                var conditionState = _stigma.ConditionStateString;
                var condition = _stigma.ConditionString;

                if (conditionState != null)
                {
                    conditionState.SubscribeToText(conditionText).AddTo(ref _disposableBag);
                }
                else if (condition != null)
                {
                    condition.SubscribeToText(conditionText).AddTo(ref _disposableBag);
                }
                else
                {
                    conditionText.text = string.Empty;
                }
            }
        }

        public void HideStigmaUI()
        {
            if (_stigma != null)
            {
                GameLogger.LogLocal(new StigmaLog
                {
                    Type = _stigma.Data.Type,
                    NameId = _stigma.Data.NameId,
                    isApplying = false,
                });
                // Disposing freezes the texts at their last values while the Hide animation plays;
                // _stigma itself is kept.
                _disposableBag.Dispose();
                _disposableBag = new();
                _animator.SetTrigger(AnimatorHash.Hide);
            }
        }

        public void SpawnEffect()
        {
            if (_stigma == null)
            {
                return;
            }

            switch (_stigma.Data.Type)
            {
                case StigmaType.Angel:
                    if (_angelApplyEffect != null)
                    {
                        // Turning the object off and then on restarts the effect even when it is
                        // already active.
                        _angelApplyEffect.gameObject.SetActive(false);
                        _angelApplyEffect.gameObject.SetActive(true);
                    }
                    break;
                case StigmaType.Devil:
                    if (_devilApplyEffect != null)
                    {
                        _devilApplyEffect.gameObject.SetActive(false);
                        _devilApplyEffect.gameObject.SetActive(true);
                    }
                    break;
            }
        }

        public void HideEffect()
        {
            // Uses the cached _type instead of _stigma, so it still works after the stigma was
            // cleared.
            switch (_type)
            {
                case StigmaType.Angel:
                    if (_angelDisableEffect != null)
                    {
                       // The clone is placed at the template's own world position.
                       NetworkSingleton<EffectManager>.Instance.CreateEffect(_angelDisableEffect, _angelDisableEffect.transform.position).gameObject.SetActive(true);
                    }
                    break;
                case StigmaType.Devil:
                    if (_devilDisableEffect != null)
                    {
                       NetworkSingleton<EffectManager>.Instance.CreateEffect(_devilDisableEffect, _devilDisableEffect.transform.position).gameObject.SetActive(true);
                    }
                    break;
            }
            // Deactivates the card after spawning the effect; a later OnEnable rebinds only if a
            // stigma was assigned while it was inactive.
            gameObject.SetActive(false);
        }

        public void Shake()
        {
            _animator.SetTrigger(AnimatorHash.Shake);
        }

        public void Hover(bool isHovering)
        {
            _animator.SetBool(AnimatorHash.IsHovered, isHovering);
        }

        private void OnDestroy()
        {
            // Releases the text subscriptions when the card is destroyed.
            _disposableBag.Dispose();
        }
    }
}
