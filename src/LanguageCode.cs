/// <summary>
/// Language codes. Declaration order gives ko_KR zero and es_419, the last, sixteen.
/// </summary>
public enum LanguageCode
{
    ko_KR,
    en_US,
    de_DE,
    fr_FR,
    ru_RU,
    es_ES,
    it_IT,
    ja_JP,
    zh_CN,
    pl_PL,
    th_TH,
    pt_BR,
    vi_VN,
    zh_TW,
    tr_TR,
    uk_UA,
    es_419,
}
