// Stand-in for Mirror's attributes and enums: markers; the weaver stand-in makes a [ClientRpc] / [TargetRpc] send itself, other marked methods run where called.
using System;

namespace Mirror
{
    public static class Channels
    {
        public const int Reliable = 0;
        public const int Unreliable = 1;
    }

    public enum SyncDirection { ServerToClient, ClientToServer }

    public class CommandAttribute : Attribute
    {
        public int channel = Channels.Reliable;
        public bool requiresAuthority = true;
    }

    public class ClientRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
        public bool includeOwner = true;
    }

    public class TargetRpcAttribute : Attribute
    {
        public int channel = Channels.Reliable;
    }

    public class ServerAttribute : Attribute { }
    public class ServerCallbackAttribute : Attribute { }
    public class ClientAttribute : Attribute { }
    public class ClientCallbackAttribute : Attribute { }

    public class SyncVarAttribute : Attribute
    {
        public string hook;
    }
}
