/*
 * Drives the trial parts of a badge panel from the sibling BadgeUI's badge stream, dropping the
 * previous badge's subscriptions on each update. A trial badge binds its mission progress to an
 * animated gauge and a progress count, sets its rank sprite and label, and shows its description
 * together with the linked great badge's. Any other badge shows its text under the last trial
 * badge's. Texts refresh on description or language changes.
 */
using System;
using Badges.Trial;
using LitMotion;
using LitMotion.Extensions;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BadgeCatData = Data.Badges.BadgeCategory;
using Database = CyvaVan.Data.Database;
using OvercomeConditionData = Data.Badges.OvercomeCondition;
using TrialRank = Data.Badges.TrialRank;

namespace Scripts.UI
{
    [RequireComponent(typeof(BadgeUI))]
    public class TrialBadgeUI : MonoBehaviour
    {
        [SerializeField] private Image gageImage;
        [SerializeField] private TMP_Text descriptionText;
        [SerializeField] private TMP_Text progressText;
        [SerializeField] private ParticleSystem gageParticle;
        [SerializeField] private Image rankImage;
        [SerializeField] private Sprite[] rankImages = Array.Empty<Sprite>();
        [SerializeField] private TMP_Text rankText;
        [SerializeField] private string[] rankStrings = Array.Empty<string>();

        private BadgeUI _badgeUI;
        private DisposableBag _disposableBag;
        private MotionHandle? _gageMotion;
        /// <summary>
        /// Last fully set-up trial badge, kept through later non-trial badges so that their text
        /// follows its description.
        /// </summary>
        private Badges.Trial.TrialBadge _previousBadge;
        private Material _gageMat;
        private static readonly int Progress = Shader.PropertyToID("_Progress");

        private void Awake()
        {
            _badgeUI = GetComponent<BadgeUI>();
        }

        private void Start()
        {
            if (gageImage != null)
            {
                // Gives this image its own material copy so that _Progress writes leave the shared
                // asset alone; OnDestroy frees it.
                _gageMat = gageImage.material = new Material(gageImage.material);
            }

            _badgeUI.BadgeObservable.Subscribe(OnBadgeUpdated).AddTo(this);
        }

        private void OnBadgeUpdated(Badge badge)
        {
            // DisposableBag is a struct, so disposing and then resetting to default ends the old
            // badge's subscriptions and starts an empty bag.
            _disposableBag.Dispose();
            _disposableBag = default;

            if (badge == null) return;

            var trialBadge = badge as Badges.Trial.TrialBadge;
            if (trialBadge != null)
            {
                // With no condition, the gauge just animates to 0 and returns, leaving texts, rank
                // and the remembered badge unchanged.
                if (trialBadge.Condition == null)
                {
                    UpdateGage(0);
                    return;
                }

                _disposableBag.Add(trialBadge.Condition.MissionProgress.Subscribe(UpdateGage));
                _disposableBag.Add(trialBadge.Condition.MissionProgress.Subscribe(_ => ProgressTextUpdate()));
                _disposableBag.Add(trialBadge.BadgeDescription.Subscribe(_ => ProgressTextUpdate()));
                _disposableBag.Add(LanguageManager.ObservableLanguage.Subscribe(_ => ProgressTextUpdate()));

                void ProgressTextUpdate()
                {
                    // The first data parameter is used as the mission count, and progress is
                    // scaled by it; e.g. 0.5 of 4 shows (2/4), and 0.4 of 4 rounds 1.6 to (2/4).
                    var missionCount = trialBadge.Data.Params[0];
                    var progress = trialBadge.Condition.MissionProgress.Value;
                    if (descriptionText)
                    {
                        descriptionText.text = $" {trialBadge.BadgeDescription.CurrentValue}\n\n{LanguageManager.Text("UI_DevilPrefix")}{trialBadge.GreatBadge.Description}";
                    }

                    if (progressText)
                    {
                        progressText.text = $" ({progress * missionCount:N0}/{missionCount})";
                    }
                }

                if (rankImage != null && rankText != null)
                {
                    // The rank's enum value indexes both arrays directly, so each array needs an
                    // entry per rank in enum order.
                    var rank = Database.Search<OvercomeConditionData>(trialBadge.Data.Id).Rank;
                    rankImage.sprite = rankImages[(int)rank];
                    rankText.text = rankStrings[(int)rank];
                }

                ProgressTextUpdate();

                _previousBadge = trialBadge;
            }
            else
            {
                _disposableBag.Add(badge.BadgeDescription.Subscribe(_ => DescriptionTextUpdate()));
                _disposableBag.Add(LanguageManager.ObservableLanguage.Subscribe(_ => DescriptionTextUpdate()));

                void DescriptionTextUpdate()
                {
                    if (descriptionText)
                    {
                        // After a trial badge, this badge's description is appended on the next
                        // line, e.g. "A \nB".
                        if (_previousBadge)
                        {
                            descriptionText.text = _previousBadge.BadgeDescription.CurrentValue + " \n" + badge.BadgeDescription.CurrentValue;
                        }
                        else
                        {
                            descriptionText.text = badge.BadgeDescription.CurrentValue;
                        }
                    }
                }

                DescriptionTextUpdate();
            }

            // Great-blessing badges of any kind also play the devil-badge cut animation, except
            // condition-less trial badges, which returned early.
            if (badge.Data.Category == BadgeCatData.GreatBlessing)
            {
                CutAni.StartCutAni(CutAniEnum.DevilBadge);
            }
        }

        private void UpdateGage(float value)
        {
            if (gageImage == null || gageParticle == null)
            {
                return;
            }

            // Cancels any running tween; the new one eases from the material's current _Progress
            // to the target over 0.5 s of unscaled time, so it still moves while timeScale is 0.
            _gageMotion?.TryCancel();

            _gageMotion = LMotion.Create(gageImage.material.GetFloat(Progress), value, 0.5f)
                .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(Ease.OutQuad)
                .Bind(gageImage, static (v, img) => { img.material.SetFloat(Progress, v); })
                .AddTo(this);

            gageParticle.Play();
        }

        private void OnDestroy()
        {
            if (_gageMat)
            {
                Destroy(_gageMat);
                _gageMat = null;
            }
        }
    }
}
