using Steamworks;
using UnityEngine;

namespace TitleMenu.MainMenu
{
    public class OpenStorePage : MonoBehaviour
    {
        // Steam app id placeholder
        private const uint StoreAppId = 0;

        public void Open()
        {
            // The achievement is unlocked on every call, before the platform branch, so both paths
            // grant it.
            Steam.Achievements.ACH_VVIP.Unlock();
            if (Application.platform == RuntimePlatform.WindowsPlayer ||
                Application.platform == RuntimePlatform.WindowsEditor)
            {
                Application.OpenURL($"steam://store/{StoreAppId}");
                return;
            }

            SteamFriends.OpenStoreOverlay(StoreAppId);
        }
    }
}
