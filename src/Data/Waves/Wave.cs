using CyvaVan.Data;

namespace Data.Waves
{
    /// <summary>A wave and its kind.</summary>
    public class Wave : ISheetData
    {
        [PrimaryKey] public string Id;
        public WaveType Type;
    }
}
