/*
 * Restores the Lobby online scene and the normal transport when loaded; Trigger switches to the
 * Tutorial scene with a local transport and starts hosting.
 */
using UnityEngine;

namespace TitleMenu.MainMenu
{
    public class StartTutorial : MonoBehaviour
    {
        private void Awake()
        {
            CustomNetworkManager.Instance.onlineScene = "Lobby";
            LocalConnection.Instance.RevertTransport();
        }

        public void Trigger()
        {
            CustomNetworkManager.Instance.onlineScene = "Tutorial";
            LocalConnection.Instance.SetupLocalTransport();
            CustomNetworkManager.Instance.StartHost();
        }
    }
}
