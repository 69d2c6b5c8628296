// Stand-in for UnityEngine.PropertyName, ExposedReference and IExposedPropertyTable: names resolved through a director's reference table.
using System;

namespace UnityEngine
{
    public struct PropertyName : IEquatable<PropertyName>
    {
        readonly string _name;

        public PropertyName(string name) { _name = name; }

        public static bool IsNullOrEmpty(PropertyName prop) => string.IsNullOrEmpty(prop._name);
        /// <summary>
        /// Compares the names as text, with null equal to empty; Unity's compares integer ids.
        /// </summary>
        public bool Equals(PropertyName other) => string.Equals(_name ?? "", other._name ?? "", StringComparison.Ordinal);
        public override bool Equals(object obj) => obj is PropertyName p && Equals(p);
        public override int GetHashCode() => (_name ?? "").GetHashCode();
        public override string ToString() => _name ?? "";
        public static bool operator ==(PropertyName a, PropertyName b) => a.Equals(b);
        public static bool operator !=(PropertyName a, PropertyName b) => !a.Equals(b);
        public static implicit operator PropertyName(string name) => new PropertyName(name);
    }

    public interface IExposedPropertyTable
    {
        void SetReferenceValue(PropertyName id, Object value);
        Object GetReferenceValue(PropertyName id, out bool idValid);
        void ClearReferenceValue(PropertyName id);
    }

    [Serializable]
    public struct ExposedReference<T> where T : Object
    {
        public PropertyName exposedName;
        public Object defaultValue;

        public T Resolve(IExposedPropertyTable resolver)
        {
            if (resolver != null)
            {
                var value = resolver.GetReferenceValue(exposedName, out bool valid);
                if (valid) return value as T;
            }
            return defaultValue as T;
        }
    }
}
