/*
 * Holds a string choice from a fixed option list in a ReactiveProperty, so views can observe
 * changes. Reset returns the value to the constructor default. Load and Save keep it in
 * PlayerPrefs under NameID, and Load falls back to the default when no key exists.
 */
using R3;
using UnityEngine;

namespace Setting
{
    public class DropdownSettingElement : ISettingElement
    {
        public string NameID { get; }
        public string DescriptionID { get; }

        public ReactiveProperty<string> Value { get; }
        public string[] Options { get; }

        private readonly string _default;

        public DropdownSettingElement(string nameID, string descriptionID, string defaultValue, string[] options)
        {
            NameID = nameID;
            DescriptionID = descriptionID;
            
            _default = defaultValue;
            // Value starts at the default until Load runs; it is not checked against Options.
            Value = new ReactiveProperty<string>(defaultValue);
            
            Options = options;
        }

        public virtual void Reset()
        {
            Value.Value = _default;
        }

        public virtual void Load()
        {
            Value.Value = PlayerPrefs.GetString(NameID, _default);
        }

        public virtual void Save()
        {
            PlayerPrefs.SetString(NameID, Value.Value);
        }
    }
}
