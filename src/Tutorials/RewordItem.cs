/*
 * Serializable reward entry naming an item id, a count and a trait chance.
 */
using UnityEngine;
using UnityEngine.Serialization;
using Database = Data.Items.Item;

namespace Tutorials
{
    [System.Serializable]
    public struct RewordItem
    {
        /// <summary>
        /// FormerlySerializedAs lets data saved under Id, Count and TraitChance still load into
        /// these fields.
        /// </summary>
        [FormerlySerializedAs("Id")] public string id;
        [FormerlySerializedAs("Count")] public int count;
        [FormerlySerializedAs("TraitChance")] public float traitChance;


        public RewordItem(string id, int count, float traitChance)
        {
            this.id = id;
            this.count = count;
            this.traitChance = traitChance;
        }

        /// <summary>
        /// Searched in the database on every access.
        /// </summary>
        public Database ItemData => CyvaVan.Data.Database.Search<Database>(id);
    }
}
