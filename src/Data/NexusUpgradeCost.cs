using CyvaVan.Data;

namespace Data
{
    /// <summary>The items the nexus altar asks for to reach a badge level, keyed by that level.</summary>
    public class NexusUpgradeCost : ISheetData
    {
        [PrimaryKey] public string Id;
        public ItemStack[] Items = { };
    }
}
