/*
 * Spawns one pooled pointer per client on the results screen, keeps them as its children and
 * shows, hides or releases them. When a client starts after the game has begun it sends its Steam
 * name; the server takes a pointer from the pool owned by that connection, initializes it and
 * tells that client which pointer is its own. While the server runs, a disconnect handler releases
 * the leaving client's pointer.
 */
using Mirror;
using UnityEngine;

namespace UI.SharedPointers
{
    [SingletonLifeTime(LifeTime.Scene)]
    public class ResultSharedPointerManager : NetworkSingleton<ResultSharedPointerManager>
    {
        [SerializeField] private ResultSharedPointer originalPointer;
        
        private ResultSharedPointer _networkedPointerInstance;
        
        public override void OnStartServer()
        {
            base.OnStartServer();
            // Paired with the unsubscribe in OnStopServer so the static event holds no handler of
            // this object once the server stops.
            CustomNetworkManager.OnServerClientDisconnectingEvent += OnClientDisconnecting;
        }

        public override void OnStopServer()
        {
            base.OnStopServer();
            CustomNetworkManager.OnServerClientDisconnectingEvent -= OnClientDisconnecting;
        }

        [Server]
        private void OnClientDisconnecting(NetworkConnectionToClient conn)
        {
            // Pointers are found as children of this transform, where each one parents itself on
            // client start; only the first match is released.
            foreach (Transform child in transform)
            {
                if (child.TryGetComponent(out ResultSharedPointer resultSharedPointer)
                    && resultSharedPointer.connectionToClient == conn)
                {
                    NetworkPoolManager.Release(resultSharedPointer);
                    break;
                }
            }
        }

        public override void OnStartClient()
        {
            base.OnStartClient();

            // Before the game has started no pointer is requested for this client.
            if (!GameOverHandler.IsGameStarted)
                return;
            
            CmdCreateCursor(Steamworks.SteamClient.Name);
        }

        [Command(requiresAuthority = false)]
        private void CmdCreateCursor(string username, NetworkConnectionToClient sender = null)
        {
            var instance = NetworkPoolManager.Get(originalPointer, sender, transform);
            // -1 when the connection has no permanent player id; Initialize then keeps the current
            // head sprite.
            var id = PlayerManager.ConnectionToPlayerIdPermanent.TryGetValue(sender, out var playerId) ? playerId : -1;
            instance.Initialize(id, username);
            // Only the requesting client learns which pointer is its own, which HidePointer later
            // releases.
            TargetAssignPointer(sender, instance);
        }

        [TargetRpc]
        private void TargetAssignPointer(NetworkConnection target, ResultSharedPointer pointer)
        {
            _networkedPointerInstance = pointer;
        }

        public void ShowPointers()
        {
            foreach (Transform child in transform)
            {
                if (child.TryGetComponent(out ResultSharedPointer resultSharedPointer))
                {
                    resultSharedPointer.Show();
                }
            }
        }

        public void HidePointer()
        {
            // A client that was never assigned a pointer leaves everything as it is, including
            // other pointers and the cursor.
            if (_networkedPointerInstance == null)
                return;
            
            NetworkPoolManager.Release(_networkedPointerInstance);
            _networkedPointerInstance = null;
            
            foreach (Transform child in transform)
            {
                if (child.TryGetComponent(out ResultSharedPointer resultSharedPointer))
                {
                    resultSharedPointer.Hide();
                }
            }
            
            // Restores a visible cursor after Show set it to none.
            CursorManager.SetCursor(CursorType.Aiming);
        }
    }
}
