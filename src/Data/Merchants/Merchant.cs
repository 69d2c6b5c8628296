using CyvaVan.Data;
using UnityEngine;

namespace Data.Merchants
{
    /// <summary>An item a merchant npc may sell: its weight among that merchant's rows and a price range (x..y).</summary>
    public class Merchant : ISheetData
    {
        [PrimaryKey] public string Id;
        public string MerchantId;
        public string ItemId;
        public int Ratio;
        public Vector2 Price;
    }
}
