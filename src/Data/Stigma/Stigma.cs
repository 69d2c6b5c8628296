using CyvaVan.Data;
using CyvaVan.Util;
using R3;
using UnityEngine;

namespace Data.Stigma
{
    /// <summary>
    /// A stigma row: kind, roulette it comes from, language keys, icon and numbers.
    /// </summary>
    public class Stigma : ISheetData
    {
        [PrimaryKey] public string Id;
        public StigmaType Type;
        public RouletteType RouletteType;
        public string NameId;
        public string DescriptionId;
        public LazyResource<Sprite> Icon;
        public float[] Params = { };
        public bool IsEnabled = true;
        public bool IsRemoveImmediately;
        public bool IsInGame = true;

        /// <summary>The name in the current language, again on each change of language.</summary>
        public Observable<string> StigmaName => LanguageManager.ObservableLanguage.Select(NameId, (_, id) => LanguageManager.Text(id));

        /// <summary>The description in the current language with Params filled in, again on each change of language.</summary>
        public Observable<string> StigmaDescription => LanguageManager.ObservableLanguage.Select(this, (_, stigma) =>
            LanguageManager.Text(stigma.DescriptionId).FormatString(
                System.Array.ConvertAll(stigma.Params, x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)),
                Color.yellow));
    }
}
