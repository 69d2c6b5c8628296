using CyvaVan.Data;

namespace Data
{
    /// <summary>
    /// The entity ids an entity evolves into, one per evolution level.
    /// </summary>
    public class EntityEvolution : ISheetData
    {
        [PrimaryKey] public string Id;
        public string[] Evloutions;
    }
}
