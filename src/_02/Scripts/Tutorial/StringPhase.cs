/*
 * Base for phases whose instruction text is one fixed localized string. It publishes that text as
 * an observable and refreshes it whenever the language, the input cache or the input type changes.
 * Deciding when the phase is complete is left to subclasses.
 */
using _02.Scripts.UI;
using R3;
using UnityEngine;

namespace _02.Scripts.Tutorial
{
    public abstract class StringPhase : Phase, IPhaseString, IUIPhase
    {
        [SerializeField]
        private string phaseStringTemplate;
        /// <summary>
        /// Created without an initial value, so it holds null until the first refresh.
        /// </summary>
        private readonly ReactiveProperty<string> _phaseString = new ReactiveProperty<string>();
        public Observable<string> PhaseString => _phaseString;

        protected override void Awake()
        {
            base.Awake();
            LanguageManager.ObservableLanguage.Subscribe(OnLanguageChanged);
            InputManager.OnCacheUpdated.Subscribe(OnCacheUpdated);
            InputManager.InputType.Subscribe(OnInputTypeChanged);
        }

        private void OnCacheUpdated(Unit unit)
        {
            UpdateString();
        }

        private void OnLanguageChanged(LanguageCode language)
        {
            UpdateString();
        }

        private void OnInputTypeChanged(InputType inputType)
        {
            UpdateString();
        }

        private void UpdateString()
        {
            // The template field is passed to LanguageManager.Text as is. Unlike RepeatPhase, no
            // counts are formatted into the result.
            _phaseString.Value = LanguageManager.Text(phaseStringTemplate);
        }
    }
}
