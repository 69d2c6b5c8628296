/*
 * Offers the display's supported resolutions as width-x-height strings for a dropdown setting. The
 * default is the main window display's size, and Load takes the current screen resolution instead
 * of reading stored preferences.
 */
using UnityEngine;
using ZLinq;

namespace Setting
{
    public class ResolutionDropdownElement : DropdownSettingElement
    {
        public ResolutionDropdownElement(string nameID, string descriptionID) : base(nameID, descriptionID,
            GetDefault(),
            GetOptions())
        {
        }

        private static string GetDefault()
        {
            var windowInfo = Screen.mainWindowDisplayInfo;
            return $"{windowInfo.width}x{windowInfo.height}";
        }

        private static string[] GetOptions()
        {
            var resolutions = Screen.resolutions;
            var result = new string[resolutions.Length];
            for (var i = 0; i < resolutions.Length; i++)
            {
                result[i] = $"{resolutions[i].width}x{resolutions[i].height}";
            }

            // Modes that differ only in refresh rate format to the same string, so Distinct keeps
            // one of them. For example, two 1920x1080 modes at different rates become a single
            // option.
            return result.Distinct().ToArray();
        }

        public override void Load()
        {
            var currentResolution = Screen.currentResolution;
            Value.Value = $"{currentResolution.width}x{currentResolution.height}";
        }

        public override void Save()
        {
        }

        public override void Reset()
        {
            Value.Value = GetDefault();
            Save();
        }
    }
}
