using System;
using R3;
using UnityEngine;

/// <summary>
/// The game's language: its texts come from LanguageDatabase, the choice is kept in PlayerPrefs and
/// defaults to the system's language. Text gives the key itself when the key has no text.
/// </summary>
public static class LanguageManager
{
    private const string LanguageKey = "Language";
    private static readonly ReactiveProperty<LanguageCode> Current = new(LanguageCode.en_US);

    public static event Action OnLanguageChanged;

    public static LanguageCode Language => Current.Value;

    public static ReadOnlyReactiveProperty<LanguageCode> ObservableLanguage => Current;

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Initialize() =>
        SetLanguage(PlayerPrefs.GetString(LanguageKey, LanguageDatabase.GetLanguageCode(Application.systemLanguage)));

    /// <summary>Takes "en-US" or "en_US"; an unsupported language is ignored.</summary>
    public static void SetLanguage(string language)
    {
        if (!LanguageDatabase.IsSupportedLanguage(language)) return;
        var code = Enum.Parse<LanguageCode>(language.Replace("-", "_"));
        PlayerPrefs.SetString(LanguageKey, code.ToString());
        LanguageDatabase.Load(code);
        Current.Value = code;
        OnLanguageChanged?.Invoke();
    }

    public static string Text(string key) => LanguageDatabase.GetString(key)?.Text ?? key ?? string.Empty;

    /// <summary>Tells every listener again, for texts that changed without a language change.</summary>
    public static void ForceUpdate()
    {
        Current.OnNext(Current.Value);
        OnLanguageChanged?.Invoke();
    }
}
