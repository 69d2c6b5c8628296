/*
 * Runs UnityEvents configured in the inspector for the active language. Once in Awake and again on
 * every LanguageManager.OnLanguageChanged, it fires the default event first, then the event of
 * each entry whose language equals the current one.
 */
using System;
using UnityEngine;
using UnityEngine.Events;

namespace CyvaVan.Util.Preset
{

    [Serializable]
    public class LanguageEventData
    {
        public global::LanguageCode language;
        public UnityEvent onLanguageChangedEvent = new UnityEvent();
    }
    public class LanguageEvent : MonoBehaviour
    {
        [SerializeField]
        private UnityEvent defaultLanguageEvent = new UnityEvent();
        [SerializeField]
        private LanguageEventData[] languageEvents = Array.Empty<LanguageEventData>();

        private void Awake()
        {
            global::LanguageManager.OnLanguageChanged += HandleLanguageChanged;
            // Called once right away so the current language is applied without waiting for a
            // change.
            HandleLanguageChanged();
        }

        private void OnDestroy()
        {
            // The static event would otherwise keep calling into this destroyed component.
            global::LanguageManager.OnLanguageChanged -= HandleLanguageChanged;
        }

        private void HandleLanguageChanged()
        {
            // Runs before any language-specific entry, so those entries can override what it sets.
            defaultLanguageEvent.Invoke();
            global::LanguageCode currentLanguage = global::LanguageManager.Language;
            foreach(LanguageEventData eventData in languageEvents)
            {
                // Entries are not deduplicated; every entry matching the current language fires,
                // in array order.
                if(eventData.language == currentLanguage)
                    eventData.onLanguageChangedEvent.Invoke();
            }
        }
    }
}
