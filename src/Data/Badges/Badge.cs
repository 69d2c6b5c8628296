using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Badges
{
    /// <summary>
    /// A badge row: category, level, the upgrade chain it belongs to (RootUpgrade, NextUpgrade or
    /// "None"), language keys, icon and numbers.
    /// </summary>
    public class Badge : ISheetData
    {
        [PrimaryKey] public string Id;
        public BadgeCategory Category;
        public int Level;
        public string RootUpgrade;
        public string NextUpgrade = "None";
        public string NameId;
        public string DescriptionId;
        public LazyResource<Sprite> Icon;
        public float[] Params = { };
        public bool IsUnique;
        public bool IsInGame = true;
        public bool IsEnabled = true;

        public string Description => LanguageManager.Text(DescriptionId);
    }
}
