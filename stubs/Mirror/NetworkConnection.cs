// Stand-in for Mirror's connections: in host mode the one connection is the local client's.
using System.Collections.Generic;

namespace Mirror
{
    public abstract class NetworkConnection
    {
        public readonly int connectionId;
        public bool isReady;
        public NetworkIdentity identity { get; internal set; }
        public readonly HashSet<NetworkIdentity> owned = new();
        protected NetworkConnection(int networkConnectionId) => connectionId = networkConnectionId;
        public abstract void Disconnect();
    }

    public class NetworkConnectionToClient : NetworkConnection
    {
        public readonly string address;
        public NetworkConnectionToClient(int networkConnectionId, string clientAddress = "localhost") : base(networkConnectionId) => address = clientAddress;

        // Server to this client: the local client's handler gets it in the client's network update.
        public void Send<T>(T message, int channelId = Channels.Reliable) where T : struct, NetworkMessage
        {
            if (this == NetworkServer.localConnection) NetworkClient.Enqueue(() => NetworkClient.Receive(message));
        }

        // The local connection's client stops; the host's server goes on.
        public override void Disconnect()
        {
            if (this == NetworkServer.localConnection && NetworkManager.singleton) NetworkManager.singleton.StopClient();
        }
    }
}
