using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Traits
{
    /// <summary>
    /// How a trait tag is shown.
    /// </summary>
    public class TraitTagData : ISheetData
    {
        [PrimaryKey] public string Id;
        public string NameId;
        public LazyResource<Sprite> Icon;
    }
}
