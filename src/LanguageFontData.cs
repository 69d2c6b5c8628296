using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Groups of fonts that stand for one another: a default font and the font each language uses in
/// its place (e.g. a CJK font for ko_KR).
/// </summary>
[CreateAssetMenu(menuName = "Data/LanguageFontData")]
public class LanguageFontData : ScriptableObject
{
    [Serializable]
    public class LanguageFontAsset
    {
        public LanguageCode language;
        public TMP_FontAsset font;
    }

    [Serializable]
    public class FontGroup
    {
        public TMP_FontAsset defaultFont;
        public List<LanguageFontAsset> languageFonts = new();
    }

    [SerializeField] private List<FontGroup> fontGroups = new();

    /// <summary>The language's font of the group that holds the asset; the asset itself if none does.</summary>
    public TMP_FontAsset GetFontAsset(LanguageCode language, TMP_FontAsset asset)
    {
        var group = fontGroups.Find(g => g.defaultFont == asset || g.languageFonts.Exists(x => x.font == asset));
        if (group == null) return asset;
        var languageFont = group.languageFonts.Find(x => x.language == language);
        return languageFont != null ? languageFont.font : group.defaultFont;
    }
}
