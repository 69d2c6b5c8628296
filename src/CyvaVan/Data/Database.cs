using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace CyvaVan.Data
{
    /// <summary>A row class of a data sheet, loaded by Database.</summary>
    public interface ISheetData
    {
    }

    /// <summary>A row class that Database can search by its primary key.</summary>
    public interface ISearchable
    {
    }

    /// <summary>The row's key field, the id that Database.Search takes.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>A component that carries its row of data.</summary>
    public interface IWithData<T>
    {
        T Data { get; set; }
    }

    /// <summary>
    /// The game's data tables, one per row class, read at boot from the data files and searched by
    /// primary key.
    /// </summary>
    public static class Database
    {
        // Format: Sheets/<row class full name>.json under Application.dataPath (src/Data/Sheets, copied beside the game), a JSON array of row objects with the class's field names; a LazyResource/LazyAddressable field is its path string, a row-class field the other row's key.
        public static readonly string DefaultDirectory = Path.Combine(Application.dataPath, "Sheets");

        private static readonly ConcurrentDictionary<Type, Dictionary<string, object>> Tables = new();
        private static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new PathConverter(), new RowConverter() },
        });
        private static Action _onLoaded;

        private static bool IsLoaded { get; set; }

        /// <summary>Runs once the tables are loaded; a handler added later runs at once.</summary>
        public static event Action OnLoaded
        {
            add
            {
                if (IsLoaded) value();
                else _onLoaded += value;
            }
            remove => _onLoaded -= value;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            Load(DefaultDirectory);
            IsLoaded = true;
            var onLoaded = _onLoaded;
            _onLoaded = null;
            onLoaded?.Invoke();
        }

        /// <summary>Reads every data file of the directory, each one replacing its row class's table.</summary>
        public static void Load(string directory)
        {
            if (!Directory.Exists(directory)) return;
            foreach (var file in Directory.GetFiles(directory, "*.json"))
            {
                var name = Path.GetFileNameWithoutExtension(file);
                var type = AppDomain.CurrentDomain.GetAssemblies().Select(x => x.GetType(name)).FirstOrDefault(x => x != null);
                if (type != null) Read(type, file);
            }
        }

        /// <summary>A table not loaded yet is read from the default directory on first use.</summary>
        private static Dictionary<string, object> Table(Type type) =>
            Tables.TryGetValue(type, out var table) ? table : Read(type, Path.Combine(DefaultDirectory, type.FullName + ".json"));

        private static Dictionary<string, object> Read(Type type, string file)
        {
            var table = Tables[type] = new Dictionary<string, object>();
            if (!File.Exists(file)) return table;

            var key = (MemberInfo)type.GetFields().FirstOrDefault(x => x.IsDefined(typeof(PrimaryKeyAttribute)))
                      ?? type.GetProperties().First(x => x.IsDefined(typeof(PrimaryKeyAttribute)));
            foreach (var token in JArray.Parse(File.ReadAllText(file)))
            {
                var row = token.ToObject(type, Serializer);
                FillBlankPaths(row);
                var id = key is FieldInfo field ? field.GetValue(row) : ((PropertyInfo)key).GetValue(row);
                table[id.ToString()] = row;
            }

            return table;
        }

        /// <summary>A blank LazyResource/LazyAddressable cell is an empty path, as the engine's serializer leaves it; also in the row's own nested classes.</summary>
        private static void FillBlankPaths(object row)
        {
            foreach (var field in row.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var value = field.GetValue(row);
                if (PathConverter.IsPath(field.FieldType))
                {
                    if (value == null) field.SetValue(row, Activator.CreateInstance(field.FieldType, ""));
                }
                else if (value != null && field.FieldType.IsClass && field.FieldType.Assembly == row.GetType().Assembly &&
                         !typeof(ISheetData).IsAssignableFrom(field.FieldType) && !typeof(ISearchable).IsAssignableFrom(field.FieldType))
                    FillBlankPaths(value);
            }
        }

        public static T Search<T>(string id) where T : class =>
            id != null && Table(typeof(T)).TryGetValue(id, out var row) ? (T)row : null;

        public static bool TrySearch<T>(string id, out T row) where T : class => (row = Search<T>(id)) != null;

        public static IReadOnlyList<T> GetAll<T>() where T : class =>
            Table(typeof(T)).Values.Cast<T>().ToList();

        /// <summary>Reads a LazyResource/LazyAddressable from its path string.</summary>
        private class PathConverter : JsonConverter
        {
            public static bool IsPath(Type type) => type.IsGenericType &&
                (type.GetGenericTypeDefinition() == typeof(Util.LazyResource<>) ||
                 type.GetGenericTypeDefinition() == typeof(Util.LazyAddressable<>));

            public override bool CanConvert(Type type) => IsPath(type);

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer) =>
                Activator.CreateInstance(type, (string)reader.Value ?? "");

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                throw new NotSupportedException();
        }

        /// <summary>Reads a field that holds another row from that row's key.</summary>
        private class RowConverter : JsonConverter
        {
            public override bool CanConvert(Type type) =>
                typeof(ISheetData).IsAssignableFrom(type) || typeof(ISearchable).IsAssignableFrom(type);

            public override object ReadJson(JsonReader reader, Type type, object existing, JsonSerializer serializer)
            {
                if (reader.TokenType == JsonToken.Null) return null;
                if (reader.TokenType == JsonToken.String)
                    return Table(type).TryGetValue((string)reader.Value, out var row) ? row : null;
                var value = Activator.CreateInstance(type, true);
                serializer.Populate(reader, value);
                return value;
            }

            public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) =>
                throw new NotSupportedException();
        }
    }
}
