/*
 * Holds one boolean setting as a reactive value, stored in PlayerPrefs as an int under its NameID
 * key, 1 for true and 0 for false.
 */
using R3;
using UnityEngine;

namespace Setting
{
    public class BoolSettingElement : ISettingElement
    {
        public string NameID { get; }
        public string DescriptionID { get; }

        private readonly bool _default;

        public bool GetDefault() => _default;
        public ReactiveProperty<bool> Value { get; }

        public BoolSettingElement(string nameID, string descriptionID, bool defaultValue = false)
        {
            NameID = nameID;
            DescriptionID = descriptionID;
            _default = defaultValue;
            Value = new ReactiveProperty<bool>(defaultValue);
            // Value starts at the default and Load then replaces it with any stored value; a
            // missing key falls back to the default.
            Load();
        }

        public virtual void Reset()
        {
            Value.Value = _default;
        }

        public virtual void Load()
        {
            // Any stored int other than 1 reads as false.
            Value.Value = PlayerPrefs.GetInt(NameID, _default ? 1 : 0) == 1;
        }

        public virtual void Save()
        {
            PlayerPrefs.SetInt(NameID, Value.Value ? 1 : 0);
        }
    }
}
