using CyvaVan.Data;

namespace Data.Traits
{
    /// <summary>
    /// What a dark trait's mission asks before it evolves: the condition's language key and its
    /// numbers (Params[0] is the goal).
    /// </summary>
    public class DarkTraitEvolution : ISheetData
    {
        [PrimaryKey] public string Id;
        public string ConditionId;
        public float[] Params = { };
    }
}
