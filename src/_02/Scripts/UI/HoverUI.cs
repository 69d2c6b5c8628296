/*
 * Scene-scoped tooltip that follows the mouse. Each Show overload fills the name and description
 * for a trait, badge, stigma or plain strings. Before binding new data it first clears the
 * subscriptions held in _disposableBag, so only the item currently shown can rewrite the text.
 * Update places the box next to the cursor every frame and flips it to the other side near the
 * right or top edge of the screen. Hide clears the subscriptions and deactivates the box.
 */
using System;
using _02.Scripts.Badges;
using Badges.Trial;
using Traits;
using R3;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UIElements;

namespace _02.Scripts.UI
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class HoverUI : MonoSingleton<HoverUI>
    {
        [FormerlySerializedAs("_hoverObject")] [SerializeField] private RectTransform hoverObject;
        [FormerlySerializedAs("_nameText")] [SerializeField] private TMP_Text nameText;
        [FormerlySerializedAs("_descriptionText")] [SerializeField] private TMP_Text descriptionText;

        /// <summary>
        /// Holds the subscriptions of the item currently shown; ClearSubscription replaces it with
        /// a new bag each time.
        /// </summary>
        private DisposableBag _disposableBag = new();
        
        public void Show(Trait trait)
        {
            nameText.text = LanguageManager.Text(trait.Data.NameId);
            // Clearing first stops the previous item's description stream from writing into the
            // same text field.
            ClearSubscription();
            trait.Description
                .Subscribe(desc => descriptionText.text = LanguageManager.Text(desc))
                .AddTo(ref _disposableBag);

            // For dark traits, each mission progress change re-renders the current description
            // value, so the shown progress stays up to date.
            if (trait is DarkTrait darkTrait)
            {
                darkTrait.MissionProgress
                    .Subscribe(_ => descriptionText.text = LanguageManager.Text(trait.Description.Value))
                    .AddTo(ref _disposableBag);
            }

            // The text is also set directly from the current value, so it is filled whether or not
            // the stream emits on subscribe.
            descriptionText.text = LanguageManager.Text(trait.Description.Value);
            hoverObject.gameObject.SetActive(true);
        }

        public void Show(Badge badge)
        {
            ClearSubscription();
            
            // Badges show no title; only the description stream is bound.
            nameText.text = "";
            badge.BadgeDescription
                .Select(text =>
                {
                    // Non-trial badges pass the description through unchanged; trial badges show
                    // their GreatBadge description instead, or an empty string when that is null.
                    if (badge is not TrialBadge trialBadge)
                    {
                        return text;
                    }
                    
                    float threshold = trialBadge.Data.Params[0];
                    float? progress = trialBadge.Condition?.MissionProgress.Value;
                        
                    return trialBadge.GreatBadge.Description ?? "";
                })
                .SubscribeToText(descriptionText)
                .AddTo(ref _disposableBag);
            
            hoverObject.gameObject.SetActive(true);
        }
        
        public void Show(Stigma.Stigma stigma)
        {
            nameText.text = LanguageManager.Text(stigma.Data.NameId);
            ClearSubscription();

            stigma.StigmaDescription
                .Subscribe(desc => descriptionText.text = LanguageManager.Text(desc))
                .AddTo(ref _disposableBag);
            
            // Filled from the current value at once, then kept in sync by the subscription above.
            descriptionText.text = LanguageManager.Text(stigma.StigmaDescription.CurrentValue);
            hoverObject.gameObject.SetActive(true);
        }

        /// <summary>
        /// Plain text needs no subscription; clearing still stops any earlier item from overwriting
        /// these strings.
        /// </summary>
        public void Show(string title, string description)
        {
            ClearSubscription();
            
            nameText.text = title;
            descriptionText.text = description;
            
            hoverObject.gameObject.SetActive(true);
        }

        private void Update()
        {
            // The box goes right of the cursor unless the cursor is within 200 px of the right
            // edge, and below it when within 150 px of the top. Example: width 1920 and mouse x
            // 1800 gives 1800 < 1720 false, so pivot x 1.1 puts the box to the left of the cursor.
            var isRight = Input.mousePosition.x < Screen.width - 200;
            var isTop = Input.mousePosition.y > Screen.height - 150;

            Vector2 screenPoint = Input.mousePosition;
            // The mouse point is converted to world space through the UI camera so it can be
            // assigned to the RectTransform's world position.
            screenPoint = Define.UICam.ScreenToWorldPoint(screenPoint);

            if (isRight)
            {
                hoverObject.pivot = new Vector2(-0.1f, -0.5f);
                hoverObject.anchorMin = new Vector2(-0.1f, -0.5f);
                hoverObject.anchorMax = new Vector2(-0.1f, -0.5f);
            }
            else
            {
                hoverObject.pivot = new Vector2(1.1f, -0.5f);
                hoverObject.anchorMin = new Vector2(1.1f, -0.5f);
                hoverObject.anchorMax = new Vector2(1.1f, -0.5f);
            }

            // This always replaces the -0.5 y set above: pivot y 1 hangs the box below the cursor,
            // and 0 makes it grow upward.
            if (isTop)
            {
                hoverObject.pivot = new Vector2(hoverObject.pivot.x, 1);
                hoverObject.anchorMin = new Vector2(hoverObject.anchorMin.x, 1);
                hoverObject.anchorMax = new Vector2(hoverObject.anchorMax.x, 1);
            }
            else
            {
                hoverObject.pivot = new Vector2(hoverObject.pivot.x, 0);
                hoverObject.anchorMin = new Vector2(hoverObject.anchorMin.x, 0);
                hoverObject.anchorMax = new Vector2(hoverObject.anchorMax.x, 0);
            }
        
            hoverObject.position = screenPoint;
            // Local z is reset after the world assignment so the tooltip stays on the canvas plane
            // rather than at the camera's depth.
            Vector3 localPos = hoverObject.localPosition;
            localPos.z = 0;
            hoverObject.localPosition = localPos;
        }

        public void Hide()
        {
            ClearSubscription();
            
            hoverObject.gameObject.SetActive(false);
        }
        
        private void ClearSubscription()
        {
            // After disposing, a fresh bag is assigned so that later AddTo calls do not go into a
            // bag that is already disposed.
            _disposableBag.Dispose();
            _disposableBag.Clear();
            _disposableBag = new DisposableBag();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            ClearSubscription();
        }
    }
}
