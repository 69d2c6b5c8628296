/*
 * Shows the current day or underworld floor with an icon and colour, swaps in badge objects and
 * colours for the held unique badge, and plays day and night music. Once all players are present,
 * Awake stores the underworld and subscribes to floor, day-status, day-count and unique-badge
 * changes. Each handler updates its own state and then calls UpdateUI, which rebuilds the whole
 * display from current values, so the order in which handlers fire does not change the final look.
 * UpdateUI reads _underworld, so Awake assigns that field before it registers any handler.
 */
using System;
using Cysharp.Threading.Tasks;
using Floor;
using R3;
using Scripts.UI;
using TMPro;
using UI.Components;
using UI.Dialog;
using UnityEngine;
using UnityEngine.UI;
using Data.Badges;

namespace UI.Clock
{
    public class DayFloorText : MonoBehaviour
    {
        /// <summary>
        /// Assigned in Awake once all players are ready, and read by every UpdateUI call.
        /// </summary>
        private Underworld _underworld;
        
        [SerializeField] private TMP_Text floorText;
        /// <summary>
        /// Each non-null entry is shown and given the unique badge, or hidden when there is no
        /// badge.
        /// </summary>
        [SerializeField] private BadgeUI[] badgeUI;
        
        [Space(10)]
        [Header("Fonts and Colors")]
        [SerializeField] private TMP_FontAsset angelFont;
        [SerializeField] private TMP_ColorGradient angelColor;
        
        [SerializeField] private TMP_FontAsset devilFont;
        [SerializeField] private TMP_ColorGradient devilColor;
        
        [Space(10)]
        [Header("Icon")]
        [SerializeField] private Image icon;
        
        [SerializeField] private Sprite daySprite;
        [SerializeField] private TMP_ColorGradient dayColor;
        
        [SerializeField] private Sprite nightSprite;
        [SerializeField] private TMP_ColorGradient nightColor;
        
        [SerializeField] private Sprite underGroundSprite;
        [SerializeField] private TMP_ColorGradient underGroundColor;
        
        [SerializeField] private RectTransform iconParent;

        [Space(10)]
        [Header("Badge UI")]
        [SerializeField] private GameObject devilBadgeUI;
        [SerializeField] private GameObject devilCompleteBadgeUI;
        [SerializeField] private GameObject angelBadgeUI;
        
        /// <summary>
        /// Last badge received from BadgeHolder, or null. Its category decides the badge objects,
        /// the text colour and whether the icon shows in UpdateUI.
        /// </summary>
        private Badge _currentUniqueBadge;

        private void Awake()
        {
            // The component is handed in as the state argument, so the lambda works through state
            // rather than this.
            UniTask.Void(async state =>
            {
                await PlayerManager.WaitForAllPlayersAsync();

                state._underworld = NetworkSingleton<Underworld>.Instance;
                state._underworld.CurrentFloor.Subscribe(state.OnFloorChanged);
                
                NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += state.OnDayStatusChanged;
                // Called once by hand so the current day status is drawn and its music starts
                // without waiting for the next change.
                state.OnDayStatusChanged(NetworkSingleton<DayCycleManager>.Instance.DayCycleType);
                
                NetworkSingleton<DayCycleManager>.Instance.DayCountReactive.Subscribe(state.OnDayCountChanged);
                
                NetworkSingleton<BadgeHolder>.Instance.UniqueBadge.Subscribe(state.OnUniqueBadgeChanged);

            }, this);
        }

        /// <summary>
        /// Refreshes the display, then picks background music. Day always plays the calm loop, and
        /// Night plays the action loop only when the current wave is not a boss wave. Any other
        /// value throws after UpdateUI has already run. The closing sound effect plays on every
        /// status change, including the first call from Awake.
        /// </summary>
        private void OnDayStatusChanged(DayCycleType cycleType)
        {
            UpdateUI();

            switch (cycleType)
            {
                case DayCycleType.Day:
                    MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
                    {
                        AudioType = AudioType.BGM,
                        SoundEnum = SoundEnum.CalmVillageLoop,
                        MinDistance = 1f,
                        MaxDistance = 20f,
                        Loop = true,
                        Volume = 1f
                    });
                    break;
                case DayCycleType.Night:
                    if (NetworkSingleton<WaveManager>.Instance.CurrentWaveInfo.IsBossWave == false)
                    {
                        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
                        {
                            AudioType = AudioType.BGM,
                            SoundEnum = SoundEnum.ActionLoop2_Full,
                            MinDistance = 1f,
                            MaxDistance = 20f,
                            Loop = true,
                            Volume = 1f
                        });
                    }
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(cycleType), cycleType, null);
            }
            
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                AudioType = AudioType.SFX,
                SoundEnum = SoundEnum.NegativeEvent01,
                MinDistance = 1f,
                MaxDistance = 20f,
                Loop = false,
                Volume = 1f
            });
        }

        /// <summary>
        /// The count is shifted by one before the check, so only a reported count of -1 hides the
        /// panel, while 0 becomes 1 and shows it. The increment is local, and UpdateUI works out
        /// its own day number.
        /// </summary>
        private void OnDayCountChanged(int dayCount)
        {
            dayCount++;
            if (dayCount == 0)
            {
                gameObject.SetActive(false);
                return;
            }
            
            gameObject.SetActive(true);
            UpdateUI();
        }
        
        /// <summary>
        /// Floor 0 hides the panel and any other floor shows it. Day-count changes can also switch
        /// visibility, so the latest event of either kind decides it.
        /// </summary>
        private void OnFloorChanged(uint floor)
        {
            if (floor == 0)
            {
                gameObject.SetActive(false);
                return;
            }
            
            gameObject.SetActive(true);
            UpdateUI();
        }

        /// <summary>
        /// With a null badge every BadgeUI is hidden but keeps its old Badge value. UpdateUI then
        /// clears the badge colour and objects.
        /// </summary>
        private void OnUniqueBadgeChanged(Badge badge)
        {
            _currentUniqueBadge = badge;

            foreach (BadgeUI ui in badgeUI)
            {
                if (ui == null) continue;
                
                ui.gameObject.SetActive(badge != null);

                if (badge != null)
                {
                    ui.Badge = badge;
                }
            }
            
            UpdateUI();
        }
        
        private void UpdateUI()
        {
            // In the underworld this is the floor itself; otherwise it is the day count plus one,
            // e.g. a count of 2 shows DAY 3.
            uint floor = _underworld.IsUnderworld.CurrentValue ? _underworld.CurrentFloor.CurrentValue : (uint)NetworkSingleton<DayCycleManager>.Instance.DayCountReactive.CurrentValue + 1;
            // The day cycle manager takes priority for icon and colour. The underground look
            // applies only when no day cycle manager exists, and then only while in the
            // underworld.
            if (NetworkSingleton<DayCycleManager>.IsExist)
            {
                icon.sprite = NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Day ? daySprite : nightSprite;
                floorText.colorGradientPreset = NetworkSingleton<DayCycleManager>.Instance.DayCycleType == DayCycleType.Day ? dayColor : nightColor;
            }
            else if (NetworkSingleton<Underworld>.IsExist)
            {
                icon.sprite = _underworld.IsUnderworld.CurrentValue ? underGroundSprite : null;
                floorText.colorGradientPreset = _underworld.IsUnderworld.CurrentValue ? underGroundColor : null;
            }
            else
            {
                icon.sprite = null;
            }

            // At most one of the three badge objects is on, because the categories differ. None
            // are on when the badge or its data is null.
            devilBadgeUI.SetActive(_currentUniqueBadge?.Data?.Category == BadgeCategory.Trial);
            devilCompleteBadgeUI.SetActive(_currentUniqueBadge?.Data?.Category == BadgeCategory.GreatBlessing);
            angelBadgeUI.SetActive(_currentUniqueBadge?.Data?.Category == BadgeCategory.Blessing);

            // Re-enabled on each call, so an icon hidden for an earlier badge comes back once that
            // badge is gone.
            icon.enabled = true;
            
            // Badge colours override the day, night or underground colour chosen above and hide
            // the icon. Trial and GreatBlessing share the devil colour.
            if (_currentUniqueBadge?.Data?.Category is BadgeCategory.Trial or BadgeCategory.GreatBlessing)
            {
                floorText.colorGradientPreset = devilColor;
                icon.enabled = false;
            }
            else if (_currentUniqueBadge?.Data?.Category == BadgeCategory.Blessing)
            {
                floorText.colorGradientPreset = angelColor;
                icon.enabled = false;
            }

            floorText.text = _underworld.IsUnderworld.CurrentValue ? $"{floor}F" : $"DAY {floor}";
            
            // Recomputes the layout under iconParent at once, because the text width and the
            // icon's visibility may have just changed.
            LayoutRebuilder.ForceRebuildLayoutImmediate(iconParent);
        }
    }
}
