// Stand-in for Mirror's NetworkManager: starts and stops host, server or client, calling its callbacks in Mirror's order.
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Mirror
{
    public enum NetworkManagerMode { Offline, ServerOnly, ClientOnly, Host }

    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton { get; internal set; }

        public bool dontDestroyOnLoad = true;
        public string onlineScene = "";
        public string networkAddress = "localhost";
        /// <summary>
        /// maxConnections and sendRate are never read in this stub, unlike Mirror, which passes
        /// maxConnections to the server's Listen as its connection limit and uses sendRate as the
        /// server's tick rate.
        /// </summary>
        public int maxConnections = 100;
        public int sendRate = 60;
        public bool autoCreatePlayer = true;
        public GameObject playerPrefab;
        public Transport transport;

        public NetworkManagerMode mode { get; private set; }
        public bool isNetworkActive => NetworkServer.active || NetworkClient.active;

        public virtual void Awake()
        {
            // A second manager is always destroyed here; Mirror does that only when
            // dontDestroyOnLoad is set, and otherwise lets the newer manager take over singleton.
            if (singleton && singleton != this) { Destroy(gameObject); return; }
            singleton = this;
            if (dontDestroyOnLoad) DontDestroyOnLoad(gameObject);
        }

        public virtual void Start() { }

        // With an online scene to load, the host's client starts once the scene is loaded.
        public void StartHost()
        {
            if (NetworkServer.active || NetworkClient.active) { Debug.LogWarning("Server or Client already started."); return; }
            Transport.active = transport;
            mode = NetworkManagerMode.Host;
            NetworkServer.Listen();
            OnStartServer();
            if (OnlineSceneChangeNeeded) ServerChangeScene(onlineScene, FinishStartHost);
            else { NetworkServer.SpawnObjects(); FinishStartHost(); }
        }

        void FinishStartHost()
        {
            OnStartHost();
            NetworkClient.active = true;
            OnStartClient();
            NetworkServer.AddLocalConnection();
            NetworkClient.isConnected = true;
            OnServerConnect(NetworkServer.localConnection);
            OnClientConnect();
        }

        bool OnlineSceneChangeNeeded => !string.IsNullOrWhiteSpace(onlineScene) && onlineScene != SceneManager.GetActiveScene().name;

        // In one process there is no other server to reach: the client starts, fails to connect and stops.
        public void StartClient()
        {
            if (NetworkClient.active) { Debug.LogWarning("Client already started."); return; }
            mode = NetworkManagerMode.ClientOnly;
            NetworkClient.active = true;
            OnStartClient();
            Debug.Log($"Client failed to connect to {networkAddress}");
            OnClientDisconnect();
            StopClient();
        }

        public void StopHost()
        {
            OnStopHost();
            StopClient();
            StopServer();
        }

        public void StopServer()
        {
            if (!NetworkServer.active) return;
            OnStopServer();
            NetworkServer.Shutdown();
            if (mode == NetworkManagerMode.ServerOnly || mode == NetworkManagerMode.Host) mode = NetworkManagerMode.Offline;
        }

        public void StopClient()
        {
            if (!NetworkClient.active) return;
            if (mode == NetworkManagerMode.Host) OnServerDisconnect(NetworkServer.localConnection);
            OnStopClient();
            NetworkClient.Shutdown();
            NetworkServer.RemoveLocalConnection();
            mode = mode == NetworkManagerMode.Host ? NetworkManagerMode.ServerOnly : NetworkManagerMode.Offline;
        }

        public virtual void ServerChangeScene(string newSceneName) => ServerChangeScene(newSceneName, null);

        // Clients are made not ready, the scene loads (in the next frame), its network objects spawn,
        // and the host's client follows the change and becomes ready again.
        void ServerChangeScene(string newSceneName, System.Action startHost)
        {
            if (string.IsNullOrWhiteSpace(newSceneName)) { Debug.LogError("ServerChangeScene empty scene name"); return; }
            if (NetworkServer.localConnection != null) NetworkServer.localConnection.isReady = false;
            NetworkClient.ready = false;
            OnServerChangeScene(newSceneName);
            SceneManager.LoadSceneAsync(newSceneName).completed += _ =>
            {
                if (!NetworkServer.active) return;
                NetworkServer.SpawnObjects();
                startHost?.Invoke();
                OnServerSceneChanged(newSceneName);
                if (startHost == null && NetworkClient.isConnected) OnClientSceneChanged();
            };
        }

        public virtual void OnStartServer() { }
        public virtual void OnStopServer() { }
        public virtual void OnStartHost() { }
        public virtual void OnStopHost() { }
        public virtual void OnStartClient() { }
        public virtual void OnStopClient() { }
        public virtual void OnServerConnect(NetworkConnectionToClient conn) { }
        public virtual void OnServerDisconnect(NetworkConnectionToClient conn) => NetworkServer.DestroyPlayerForConnection(conn);
        public virtual void OnServerReady(NetworkConnectionToClient conn) => NetworkServer.SetClientReady(conn);

        public virtual void OnServerAddPlayer(NetworkConnectionToClient conn)
        {
            if (!playerPrefab) { Debug.LogError("The PlayerPrefab is empty on the NetworkManager. Please setup a PlayerPrefab object."); return; }
            // The player is instantiated where the prefab puts it and keeps Unity's clone name;
            // Mirror's default places it at a start position when one is found and names it after
            // the prefab and the connection id.
            NetworkServer.AddPlayerForConnection(conn, Instantiate(playerPrefab));
        }

        public virtual void OnServerChangeScene(string newSceneName) { }
        public virtual void OnServerSceneChanged(string sceneName) { }
        public virtual void OnClientConnect() => ReadyAndAddPlayer();
        public virtual void OnClientSceneChanged() => ReadyAndAddPlayer();

        public virtual void OnClientDisconnect()
        {
            if (mode == NetworkManagerMode.ServerOnly || mode == NetworkManagerMode.Offline) return;
            StopClient();
        }

        // What NetworkClient.Ready and AddPlayer come to for the host's client.
        void ReadyAndAddPlayer()
        {
            if (!NetworkClient.isConnected || NetworkServer.localConnection == null) return;
            if (!NetworkClient.ready)
            {
                NetworkClient.ready = true;
                OnServerReady(NetworkServer.localConnection);
            }
            if (autoCreatePlayer && NetworkServer.Gone(NetworkClient.localPlayer)) OnServerAddPlayer(NetworkServer.localConnection);
        }
    }
}
