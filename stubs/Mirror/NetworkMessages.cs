// Stand-in for Mirror's messages and diagnostics: message structs, and the events a transport would raise.
using System;

namespace Mirror
{
    public interface NetworkMessage { }

    public struct CommandMessage : NetworkMessage
    {
        public ushort functionHash;
    }

    public struct RpcMessage : NetworkMessage
    {
        public ushort functionHash;
    }

    // Nothing passes through a transport in one process, so these events stay quiet.
    public static class NetworkDiagnostics
    {
        public readonly struct MessageInfo
        {
            public readonly NetworkMessage message;
            public readonly int channel;
            public readonly int bytes;
            public readonly int count;
        }

        public static event Action<MessageInfo> InMessageEvent;
        public static event Action<MessageInfo> OutMessageEvent;
    }

    public static class NetworkTime
    {
        public static double rtt => 0;
        public static double LastRtt => 0;
    }
}
