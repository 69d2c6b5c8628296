using System;
using MemoryPack;

namespace CyvaVan.Util
{
    /// <summary>
    /// A text sent over the network as its data (ids, keys) and built by each receiver in its own
    /// language. Implementers are [MemoryPackable] structs.
    /// </summary>
    public interface INetworkString
    {
        string GetString();
    }

    /// <summary>
    /// Any INetworkString packed for an RPC: its type name and its MemoryPack bytes.
    /// </summary>
    [Serializable]
    public struct NetworkStringData
    {
        public string Type;
        public byte[] Bytes;

        public static NetworkStringData From<T>(T value) where T : struct, INetworkString =>
            new() { Type = typeof(T).AssemblyQualifiedName, Bytes = MemoryPackSerializer.Serialize(value) };

        public INetworkString Value => (INetworkString)MemoryPackSerializer.Deserialize(System.Type.GetType(Type), Bytes);

        public string GetString() => Value.GetString();
    }
}
