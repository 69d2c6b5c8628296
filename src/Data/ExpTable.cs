using CyvaVan.Data;

namespace Data
{
    /// <summary>
    /// How much experience a source gives.
    /// </summary>
    public class ExpTable : ISheetData
    {
        [PrimaryKey] public string Id;
        public int ExpAmount;
    }
}
