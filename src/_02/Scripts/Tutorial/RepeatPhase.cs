/*
 * Base for phases that finish after an action happens a set number of times. Subclasses raise
 * CurrentRepeat, and each change rebuilds the localized progress text and ends the phase once the
 * count reaches targetRepeat. The text is also rebuilt whenever the language, the input cache or
 * the input type changes.
 */
using _02.Scripts.UI;
using Cysharp.Text;
using R3;
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public abstract class RepeatPhase : Phase, IPhaseString, IUIPhase
    {
        [SerializeField]
        public int targetRepeat;
        [SerializeField]
        private string phaseStringTemplate;
        protected readonly ReactiveProperty<int> CurrentRepeat = new ReactiveProperty<int>(0);
        private readonly ReactiveProperty<string> _phaseString = new ReactiveProperty<string>("");
        public Observable<string> PhaseString => _phaseString;

        protected override void Awake()
        {
            base.Awake();
            CurrentRepeat.Subscribe(OnCurrentRepeatChanged);
            LanguageManager.ObservableLanguage.Subscribe(OnLanguageChanged);
            InputManager.OnCacheUpdated.Subscribe(OnCacheUpdated);
            InputManager.InputType.Subscribe(OnInputTypeChanged);
        }

        private void OnCurrentRepeatChanged(int value)
        {
            // The subscription made in Awake pushes the current value at once. This guard keeps
            // that first value, and any change made while the phase isn't running, from updating
            // the text or ending the phase.
            if (!IsRunning)
            {
                return;
            }
            UpdateString();
            // With targetRepeat 3, the third increment brings the value to 3 and ends the phase.
            if (IsRunning && value >= targetRepeat)
            {
                EndPhase();
            }
        }

        private void OnLanguageChanged(LanguageCode language)
        {
            UpdateString();
        }

        private void OnCacheUpdated(Unit unit)
        {
            UpdateString();
        }

        private void OnInputTypeChanged(InputType inputType)
        {
            UpdateString();
        }

        private void UpdateString()
        {
            // The localized text is a format string with the current count in slot {0} and the
            // target in slot {1}. For example, after two of three rolls it fills in 2 and 3.
            _phaseString.Value = ZString.Format(LanguageManager.Text(phaseStringTemplate), CurrentRepeat.Value,
                targetRepeat);
        }
    }
}
