// Stand-in for Mirror.RemoteCalls: the registry of woven remote calls, looked up by name or hash.
using System;
using System.Collections.Generic;

namespace Mirror.RemoteCalls
{
    public delegate void RemoteCallDelegate(NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient senderConnection);

    public static class RemoteProcedureCalls
    {
        static readonly Dictionary<string, RemoteCallDelegate> ByName = new();
        static readonly Dictionary<ushort, string> NameByHash = new();

        // Mirror's stable hash of the full signature, cut to 16 bits.
        static ushort Hash(string name)
        {
            unchecked
            {
                int hash = 23;
                foreach (char c in name) hash = hash * 31 + c;
                return (ushort)(hash & 0xFFFF);
            }
        }

        public static void RegisterRpc(Type invokeClass, string functionFullName, RemoteCallDelegate func)
        {
            ByName[functionFullName] = func;
            NameByHash[Hash(functionFullName)] = functionFullName;
        }

        public static string GetMethodNameFromHash(ushort functionHash) => NameByHash[functionHash];

        internal static void Invoke(string functionFullName, NetworkBehaviour obj, NetworkReader reader, NetworkConnectionToClient sender)
        {
            if (ByName.TryGetValue(functionFullName, out var func)) func(obj, reader, sender);
            else UnityEngine.Debug.LogError($"Remote call not found: {functionFullName}");
        }
    }
}

namespace Mirror.Components
{
    // Mirror's optional components live here; src/ only imports the namespace.
    static class Anchor { }
}
