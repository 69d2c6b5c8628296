using System.Linq;
using System.Reflection;
using UnityEngine;

namespace CyvaVan.Data
{
    /// <summary>
    /// Gives a spawned (often pooled) object the row it was spawned from: every IWithData component
    /// on it or its children takes the row, or, for another row class, that class's row of the same
    /// id (e.g. an item's Explosive or Break row). A row class with no row of that id is left as it
    /// was.
    /// </summary>
    public static class DataManager
    {
        private static readonly MethodInfo SearchMethod = typeof(Database).GetMethod(nameof(Database.Search));

        public static void ApplyData(GameObject gameObject, object data)
        {
            var id = GetId(data);
            // An entity reads its stats by its own id, so it takes the row's id as well.
            if (id != null && data is global::Data.Entity && gameObject.TryGetComponent(out global::Entity entity))
                entity.SetId(id);

            foreach (var component in gameObject.GetComponentsInChildren<Component>(true))
            {
                foreach (var type in component.GetType().GetInterfaces())
                {
                    if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(IWithData<>)) continue;
                    var rowType = type.GetGenericArguments()[0];
                    var row = rowType.IsInstanceOfType(data)
                        ? data
                        : id == null || rowType.IsValueType ? null : SearchMethod.MakeGenericMethod(rowType).Invoke(null, new object[] { id });
                    if (row != null) type.GetProperty("Data")!.SetValue(component, row);
                }
            }
        }

        private static string GetId(object data)
        {
            var type = data.GetType();
            var key = (MemberInfo)type.GetFields().FirstOrDefault(x => x.IsDefined(typeof(PrimaryKeyAttribute)))
                      ?? type.GetProperties().FirstOrDefault(x => x.IsDefined(typeof(PrimaryKeyAttribute)));
            return key switch
            {
                FieldInfo field => field.GetValue(data)?.ToString(),
                PropertyInfo property => property.GetValue(data)?.ToString(),
                _ => null,
            };
        }
    }
}
