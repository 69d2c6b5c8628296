/*
 * Data record mapping each Day key to string-keyed float values.
 */
using System.Collections.Generic;
using CyvaVan.Data;

namespace Data
{
    public class EventRatio : ISheetData
    {
        [PrimaryKey] public string Day;
        public Dictionary<string, float> Event;
    }
}
