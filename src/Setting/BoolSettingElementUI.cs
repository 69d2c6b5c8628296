/*
 * Shows a boolean setting as localized On/Off text between two arrow buttons, and both buttons
 * flip the value. While the row is selected, Update polls horizontal UI navigation input each
 * frame and flips the value again. A held direction repeats on a timer. Selection is tracked
 * through OnSelect and OnDeselect and cleared on disable. Hover recolors the text and both arrows
 * together.
 */
using R3;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace Setting
{
    public class BoolSettingElementUI : SettingElementUI<BoolSettingElement>
    {
        [SerializeField] LanguageText valueText;
        [SerializeField] BoolSettingButton leftButton;
        [SerializeField] BoolSettingButton rightButton;

        bool _isSelected;
        UnityEngine.UI.ScrollRect _scrollRect;
        /// <summary>
        /// Last frame's raw navigation vector, compared with the current one to tell a fresh press
        /// from a held direction.
        /// </summary>
        Vector2 _previousNavigationValue;
        /// <summary>
        /// Unscaled time of the last toggle; 0 means no press is being timed, which selects the
        /// longer MoveRepeatDelay.
        /// </summary>
        float _lastNavigationTime;
        private const float MoveRepeatDelay = 1f;
        private const float MoveRepeatRate = 0.5f;

        protected override void Awake()
        {
            base.Awake();
            _scrollRect = GetComponentInParent<UnityEngine.UI.ScrollRect>();
        }

        public override void Initialize(BoolSettingElement element)
        {
            base.Initialize(element);

            // DistinctUntilChanged sets the localization key only when the value really changes;
            // the static lambda takes the component as state instead of capturing it.
            element.Value.DistinctUntilChanged().Subscribe(this, static (value, state) =>
            {
                state.valueText.SetKey(value ? "Setting_On" : "Setting_Off");
            });

            // With only two values, left and right both just invert the value.
            leftButton.OnClick += () => element.Value.Value = !element.Value.Value;
            rightButton.OnClick += () => element.Value.Value = !element.Value.Value;
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            _isSelected = true;
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            base.OnDeselect(eventData);
            _isSelected = false;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            // Clearing the flag and the hover colors keeps a re-enabled row from reacting to input
            // or looking highlighted before it is selected again.
            _isSelected = false;
            OnUnHover();
        }

        void Update()
        {
            if (!_isSelected)
            {
                return;
            }

            var navigationValue = Controls.Instance.UI.Navigate.ReadValue<Vector2>();
            var threshold = 0.5f;

            // The x axis is reduced to -1, 0 or 1 with a 0.5 dead zone, so x = 0.7 gives 1 and x =
            // -0.3 gives 0.
            var currentInput = Mathf.Abs(navigationValue.x) > threshold
                ? (int)Mathf.Sign(navigationValue.x)
                : 0;
            var previousInput = Mathf.Abs(_previousNavigationValue.x) > threshold
                ? (int)Mathf.Sign(_previousNavigationValue.x)
                : 0;

            bool shouldTrigger = false;

            // A new direction, including a flip from -1 to 1, toggles at once and starts the
            // repeat timer.
            if (currentInput != 0 && currentInput != previousInput)
            {
                _lastNavigationTime = Time.unscaledTime;
                shouldTrigger = true;
            }
            else if (currentInput != 0 && currentInput == previousInput)
            {
                // After a fresh press the timestamp is non-zero, so holding repeats on the 0.5 s
                // rate: a press at t = 10 toggles at 10, then on the first frames after 10.5 and
                // 11.0.
                var delay = _lastNavigationTime == 0
                    ? MoveRepeatDelay
                    : MoveRepeatRate;

                if (Time.unscaledTime - _lastNavigationTime > delay)
                {
                    _lastNavigationTime = Time.unscaledTime;
                    shouldTrigger = true;
                }
            }

            // Releasing resets the timer so the next hold is timed from scratch.
            if (currentInput == 0)
            {
                _lastNavigationTime = 0f;
            }

            // Any vertical component blocks the toggle, so diagonal input that moves between rows
            // does not change the value.
            if (shouldTrigger && navigationValue.y == 0)
            {
                Element.Value.Value = !Element.Value.Value;
            }

            _previousNavigationValue = navigationValue;
        }

        protected override void OnHover()
        {
            base.OnHover();
            valueText.TextColor = hoverColor;
            leftButton.image.color = hoverColor;
            rightButton.image.color = hoverColor;
        }

        protected override void OnUnHover()
        {
            base.OnUnHover();
            valueText.TextColor = defaultColor;
            leftButton.image.color = defaultColor;
            rightButton.image.color = defaultColor;
        }
    }
}
