using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Underworld
{
    /// <summary>
    /// A door of the underworld and its prefab.
    /// </summary>
    public class Door : ISheetData
    {
        [PrimaryKey] public string Id;
        public LazyAddressable<GameObject> Prefab;
    }
}
