using CyvaVan.Data;

namespace DataUtility
{
    public static class DataSearchExtension
    {
        /// <summary>The row of T whose key is this id, or null (also for a null id).</summary>
        public static T Search<T>(this string id) where T : class => Database.Search<T>(id);
    }
}
