using CyvaVan.Data;
using CyvaVan.Util;
using UnityEngine;

namespace Data.Traits
{
    /// <summary>
    /// A trait row: Name is the trait's class name (TraitManager.TraitTypes), the ids are language
    /// keys, Params are the trait's numbers.
    /// </summary>
    public class Trait : ISheetData
    {
        [PrimaryKey] public string Id;
        public string Name;
        public string NameId;
        public string DescriptionId;
        public LazyResource<Sprite> Icon;
        public Color MainColor = Color.white;
        public Rank Rank;
        public TraitTag Tag;
        public int StarCount = 1;
        public float[] Params = { };
        public bool CanUseOnDead;
        public bool IsEnabled = true;
    }
}
