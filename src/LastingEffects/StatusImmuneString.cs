/*
 * Builds the localized "immune to status effect" message, filling the Script_ImmuneToStatusEffect
 * template with OtherEffect's localized name when set, otherwise StatusEffect's.
 */
using CyvaVan.Util;
using MemoryPack;
using UnityEngine;

namespace LastingEffects
{
    [MemoryPackable]
    public partial struct StatusImmuneString : INetworkString
    {
        public StatusEffect StatusEffect;
        public string OtherEffect;

        public string GetString()
        {
            // Both branches look up the key "StatusEffect_" followed by the name; a non-null
            // OtherEffect always wins.
            if (OtherEffect != null)
                return string.Format(LanguageManager.Text("Script_ImmuneToStatusEffect"),
                        LanguageManager.Text("StatusEffect_" + OtherEffect));
            else
                return string.Format(LanguageManager.Text("Script_ImmuneToStatusEffect"),
                        LanguageManager.Text("StatusEffect_" + StatusEffect));
        }
    }
}
