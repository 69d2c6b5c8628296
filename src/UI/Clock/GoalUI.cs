/*
 * Scene-lifetime singleton that shows a localized goal line with an optional coloured count, and
 * can shake it. Callers set the count colour with SetGoalCountColor before calling ShowGoalText,
 * which embeds that colour as a rich-text colour tag.
 */
using ObservableCollections;
using R3;
using TMPro;
using UnityEngine;

namespace UI.Clock
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class GoalUI : MonoSingleton<GoalUI>
    {
        [SerializeField] private LanguageText goalText;
        [SerializeField] private TMP_Text goalTarget;
        [SerializeField] Color goalCountColor = Color.white;
        
        private ShakeUI _shakeUI;

        public TMP_Text GoalTarget => goalTarget;

        protected override void Awake()
        {
            base.Awake();
            // The ShakeUI is looked up once among the children and used by every shake and stop
            // call.
            _shakeUI = GetComponentInChildren<ShakeUI>();
            
            goalText.gameObject.SetActive(false);
        }
        
        public void SetGoalCountColor(Color color)
        {
            goalCountColor = color;
        }

        public void ShakeGoalText()
        {
            _shakeUI.Shake(1000f, 10f, 100, 90f);
        }
        
        public void StopShakeGoalText()
        {
            _shakeUI.StopShake();
        }
        
        /// <summary>
        /// A negative count is treated as none and resets the colour to white. An empty key hides
        /// the goal, clears the count, stops shaking and resets the colour. A count of 0 shows the
        /// key with no number.
        /// </summary>
        public void ShowGoalText(string text, int count = 0)
        {
            if (count < 0)
            {
                count = 0;
                goalCountColor = Color.white;
            }
            
            if (string.IsNullOrEmpty(text))
            {
                goalText.gameObject.SetActive(false);
                _shakeUI.StopShake();
                goalTarget.text = string.Empty;
                StopShakeGoalText();
                goalCountColor = Color.white;
                return;
            }
            
            goalText.gameObject.SetActive(true);
            goalText.SetKey(text);
            goalTarget.text = count > 0 ? $"<color=#{ToHex(goalCountColor)}>{count}</color>" : string.Empty;
        }
        
        /// <summary>
        /// Puts coloredCountText in exactly as given. An empty key only hides the goal and leaves
        /// the count text, the shake and the colour unchanged.
        /// </summary>
        public void ShowGoalText(string text, string coloredCountText)
        {
            if (string.IsNullOrEmpty(text))
            {
                goalText.gameObject.SetActive(false);
                return;
            }
            
            goalText.gameObject.SetActive(true);
            goalText.SetKey(text);
            goalTarget.text = coloredCountText;
        }
        
        /// <summary>
        /// Alpha is dropped and each channel is truncated. For example, (1, 0.5, 0) gives FF7F00,
        /// because 0.5 × 255 = 127.5 becomes 127.
        /// </summary>
        static string ToHex(Color color)
        {
            return $"{(int)(color.r * 255):X2}{(int)(color.g * 255):X2}{(int)(color.b * 255):X2}";
        }
    }
}
