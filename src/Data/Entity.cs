using CyvaVan.Data;
using CyvaVan.Util;

namespace Data
{
    /// <summary>
    /// An entity row keyed by Id: its name key, kind, team, what it may attack and its prefab.
    /// </summary>
    public class Entity : ISheetData
    {
        [PrimaryKey] public string Id;
        public string Name;
        public EntityType EntityType;
        public TeamType TeamType;
        public EntityType AttackTargets;
        public bool CanDamage;
        public LazyAddressable<global::Entity> Prefab;
    }
}
