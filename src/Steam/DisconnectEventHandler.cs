/*
 * When the scene starts, shows the host-disconnected error modal unless the static flag says the
 * disconnect was normal.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Steam
{
    public class DisconnectEventHandler : MonoBehaviour
    {
        public static bool IsDisconnectedNormally = true;
        void Start()
        {
            if(IsDisconnectedNormally)
                return;
            ModalManager.ShowModal("Error_HostDisconnected");
        }
    }
}
