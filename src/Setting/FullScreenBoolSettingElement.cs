/*
 * Ties a bool setting directly to Screen.fullScreen instead of PlayerPrefs: Load reads the screen
 * mode, Save applies it, and Reset forces full screen on.
 */
using UnityEngine;

namespace Setting
{
    public class FullScreenBoolSettingElement : BoolSettingElement
    {
        /// <summary>
        /// The default is whatever the screen mode is when this element is constructed.
        /// </summary>
        public FullScreenBoolSettingElement(string nameID, string descriptionID) : base(nameID, descriptionID,
            Screen.fullScreen)
        {
        }

        public override void Load()
        {
            Value.Value = Screen.fullScreen;
        }

        public override void Save()
        {
            Screen.fullScreen = Value.Value;
        }

        public override void Reset()
        {
            Value.Value = true;
            Screen.fullScreen = true;
            Save();
        }
    }
}
