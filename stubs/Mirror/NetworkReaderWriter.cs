// Stand-in for Mirror's NetworkWriter/NetworkReader: Mirror's byte layout for the members src/ calls, and the writer pool.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public class NetworkWriter
    {
        internal readonly MemoryStream Stream = new();
        internal byte[] ToArray() => Stream.ToArray();
    }

    public class NetworkWriterPooled : NetworkWriter { }

    public static class NetworkWriterPool
    {
        static readonly Stack<NetworkWriterPooled> Pool = new();

        public static NetworkWriterPooled Get()
        {
            var writer = Pool.Count > 0 ? Pool.Pop() : new NetworkWriterPooled();
            writer.Stream.SetLength(0);
            return writer;
        }

        public static void Return(NetworkWriterPooled writer) => Pool.Push(writer);
    }

    public class NetworkReader
    {
        readonly byte[] _buffer;
        int _position;
        internal NetworkReader(byte[] bytes) => _buffer = bytes;

        internal ReadOnlySpan<byte> Take(int count)
        {
            if (count > _buffer.Length - _position) throw new EndOfStreamException($"ReadBytes can't read {count} bytes because it would read past the end of the stream.");
            var span = new ReadOnlySpan<byte>(_buffer, _position, count);
            _position += count;
            return span;
        }
    }

    public static class NetworkWriterExtensions
    {
        public static void WriteByte(this NetworkWriter writer, byte value) => writer.Stream.WriteByte(value);
        public static void WriteInt(this NetworkWriter writer, int value) => writer.Stream.Write(BitConverter.GetBytes(value));
        public static void WriteUInt(this NetworkWriter writer, uint value) => writer.Stream.Write(BitConverter.GetBytes(value));
        public static void WriteFloat(this NetworkWriter writer, float value) => writer.Stream.Write(BitConverter.GetBytes(value));

        // Length + 1 first, so 0 stands for null.
        public static void WriteString(this NetworkWriter writer, string value)
        {
            if (value == null) { writer.Stream.Write(BitConverter.GetBytes((ushort)0)); return; }
            var bytes = Encoding.UTF8.GetBytes(value);
            // A value over 65534 UTF-8 bytes makes this checked cast throw OverflowException;
            // Mirror checks the same limit itself and throws IndexOutOfRangeException instead.
            writer.Stream.Write(BitConverter.GetBytes(checked((ushort)(bytes.Length + 1))));
            writer.Stream.Write(bytes);
        }

        public static void WriteBytesAndSize(this NetworkWriter writer, byte[] value)
        {
            if (value == null) { writer.WriteUInt(0); return; }
            writer.WriteUInt(checked((uint)value.Length) + 1);
            writer.Stream.Write(value);
        }

        public static void WriteNetworkIdentity(this NetworkWriter writer, NetworkIdentity value) => writer.WriteUInt(value ? value.netId : 0);

        public static void WriteGameObject(this NetworkWriter writer, GameObject value) =>
            writer.WriteNetworkIdentity(value ? value.GetComponent<NetworkIdentity>() : null);
    }

    public static class NetworkReaderExtensions
    {
        public static byte ReadByte(this NetworkReader reader) => reader.Take(1)[0];
        public static int ReadInt(this NetworkReader reader) => BitConverter.ToInt32(reader.Take(4));
        public static uint ReadUInt(this NetworkReader reader) => BitConverter.ToUInt32(reader.Take(4));
        public static float ReadFloat(this NetworkReader reader) => BitConverter.ToSingle(reader.Take(4));

        public static string ReadString(this NetworkReader reader)
        {
            ushort size = BitConverter.ToUInt16(reader.Take(2));
            return size == 0 ? null : Encoding.UTF8.GetString(reader.Take(size - 1));
        }

        public static byte[] ReadBytesAndSize(this NetworkReader reader)
        {
            uint count = reader.ReadUInt();
            return count == 0 ? null : reader.Take(checked((int)(count - 1))).ToArray();
        }

        // A netId that is not spawned here reads as null, as in Mirror.
        public static NetworkIdentity ReadNetworkIdentity(this NetworkReader reader)
        {
            uint netId = reader.ReadUInt();
            if (netId == 0) return null;
            return NetworkClient.spawned.TryGetValue(netId, out var identity) || NetworkServer.spawned.TryGetValue(netId, out identity) ? identity : null;
        }

        public static GameObject ReadGameObject(this NetworkReader reader)
        {
            var identity = reader.ReadNetworkIdentity();
            return identity ? identity.gameObject : null;
        }
    }
}
