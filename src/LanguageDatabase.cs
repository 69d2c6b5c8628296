/*
 * Holds the localized strings of the current language, loaded from a JSON file named after the
 * language code under the game's data folder. Load replaces every entry, and GetString returns
 * null for an empty or unknown id. The remaining methods decide whether a language code is
 * supported and map the system language to a hyphenated code.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

public static class LanguageDatabase
{
    private static readonly Dictionary<string, LanguageData> Data = new();

    public static bool IsSupportedLanguage(LanguageCode language) => language switch
    {
        LanguageCode.ko_KR => true,
        LanguageCode.en_US => true,
        LanguageCode.de_DE => true,
        LanguageCode.fr_FR => true,
        LanguageCode.ru_RU => true,
        LanguageCode.es_ES => true,
        LanguageCode.it_IT => true,
        LanguageCode.ja_JP => true,
        LanguageCode.zh_CN => true,
        LanguageCode.pl_PL => true,
        LanguageCode.th_TH => true,
        LanguageCode.pt_BR => true,
        LanguageCode.vi_VN => true,
        LanguageCode.zh_TW => true,
        LanguageCode.tr_TR => true,
        LanguageCode.uk_UA => true,
        LanguageCode.es_419 => true,
        _ => false,
    };

    /// <summary>
    /// Hyphens become underscores, so "pt-BR" parses as pt_BR. A name that is not in the enum makes
    /// Enum.Parse throw, and this returns false. A numeric string parses to its underlying value
    /// and is then checked by the switch.
    /// </summary>
    public static bool IsSupportedLanguage(string language)
    {
        try
        {
            return IsSupportedLanguage((LanguageCode)System.Enum.Parse(typeof(LanguageCode), language.Replace("-", "_")));
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static LanguageData? GetString(string key)
    {
        if (string.IsNullOrEmpty(key))      
        {
            return null;
        }
        
        if (!Data.TryGetValue(key, out var data))
        {
            return null;
        }

        return data;
    }

    /// <summary>
    /// Missing file: the table is emptied and every lookup returns null. A JSON parse error throws
    /// before Clear, so the previous language stays loaded.
    /// </summary>
    public static void Load(LanguageCode language)
    {
        var directoryPath = System.IO.Path.Combine(Application.dataPath, "Languages");

        var data = new Dictionary<string, string>();

        // Uses the enum name, such as "pt_BR.json" with an underscore, unlike the hyphenated codes
        // returned below.
        var fileName = $"{language}.json";

        var filePath = System.IO.Path.Combine(directoryPath, fileName);

        if (File.Exists(filePath))
        {
            data = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(filePath));
        }

        Data.Clear();

        // Each entry wraps its id and text so callers get both from GetString.
        foreach (var (key, _) in data)
        {
            if (data.TryGetValue(key, out var value))
            {
                Data[key] = new LanguageData
                {
                    Id = key,
                    Text = value
                };
            }
        }
    }

    /// <summary>
    /// Every listed or unlisted system language maps to a code that IsSupportedLanguage(string)
    /// accepts; unlisted ones fall back to "en-US".
    /// </summary>
    public static string GetLanguageCode(SystemLanguage systemLanguage) => systemLanguage switch
    {
        SystemLanguage.Korean => "ko-KR",
        SystemLanguage.English => "en-US",
        SystemLanguage.German => "de-DE",
        SystemLanguage.French => "fr-FR",
        SystemLanguage.Russian => "ru-RU",
        SystemLanguage.Spanish => "es-ES",
        SystemLanguage.Italian => "it-IT",
        SystemLanguage.Japanese => "ja-JP",
        SystemLanguage.Polish => "pl-PL",
        SystemLanguage.Thai => "th-TH",
        SystemLanguage.Vietnamese => "vi-VN",
        SystemLanguage.ChineseSimplified => "zh-CN",
        SystemLanguage.ChineseTraditional => "zh-TW",
        SystemLanguage.Chinese => "zh-CN",
        SystemLanguage.Portuguese => "pt-BR",
        SystemLanguage.Ukrainian => "uk-UA",
        SystemLanguage.Turkish => "tr-TR",
        SystemLanguage.Czech => "en-US",
        SystemLanguage.Danish => "en-US",
        SystemLanguage.Dutch => "en-US",
        SystemLanguage.Estonian => "en-US",
        SystemLanguage.Faroese => "en-US",
        SystemLanguage.Finnish => "en-US",
        SystemLanguage.Greek => "en-US",
        SystemLanguage.Hungarian => "de-DE",
        SystemLanguage.Icelandic => "en-US",
        SystemLanguage.Latvian => "en-US",
        SystemLanguage.Lithuanian => "en-US",
        SystemLanguage.Norwegian => "en-US",
        SystemLanguage.Romanian => "en-US",
        SystemLanguage.SerboCroatian => "en-US",
        SystemLanguage.Slovak => "en-US",
        SystemLanguage.Slovenian => "de-DE",

        SystemLanguage.Belarusian => "ru-RU",

        SystemLanguage.Afrikaans => "en-US",
        SystemLanguage.Arabic => "en-US",
        SystemLanguage.Basque => "es-ES",
        SystemLanguage.Bulgarian => "en-US",
        SystemLanguage.Catalan => "es-ES",
        SystemLanguage.Hebrew => "en-US",
        SystemLanguage.Indonesian => "en-US",
        SystemLanguage.Swedish => "en-US",

        _ => "en-US"
    };
}
