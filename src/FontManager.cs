/*
 * Swaps a font asset for the variant that fits the current language, loading the font table lazily
 * on first use.
 */
using CyvaVan.Util;
using TMPro;

public static class FontManager
{
    private static readonly LazyResource<LanguageFontData> LanguageFontData =
        new("Fonts & Materials/LanguageFontData");

    public static TMP_FontAsset GetFont(TMP_FontAsset asset)
    {
        var language = LanguageManager.Language;
        return LanguageFontData.Value.GetFontAsset(language, asset);
    }
}
