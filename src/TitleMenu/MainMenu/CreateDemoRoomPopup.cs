/*
 * Hosts a Steam lobby, private or public, from the demo room popup. Each method first checks that
 * the SteamManager exists and that it is initialized. If either check fails, it logs an exception
 * and returns; otherwise it starts hosting without awaiting the result.
 */
using System;
using Cysharp.Threading.Tasks;
using Steam;
using UnityEngine;

namespace TitleMenu.MainMenu
{
    public class CreateDemoRoomPopup : ConfirmDemoRoomPopup
    {
        public void CreatePrivateRoom()
        {
            // Instance is read only after IsExist has confirmed that a manager is present.
            if (!SteamManager.IsExist)
            {
                Debug.LogException(new Exception("User try to create private room before Steam is initialized"));
                return;
            }

            if (!SteamManager.Instance.IsInitialized)
            {
                Debug.LogException(new Exception("User try to create private room before Steam is initialized"));
                return;
            }

            // The hosting task is fired and forgotten, so its outcome and any failure are not seen
            // here.
            SteamManager.Instance.LobbyService.HostLobby(new LobbyHostOptions
            {
                IsPublic = false
            }).Forget();
        }

        public void CreatePublicRoom()
        {
            if (!SteamManager.IsExist)
            {
                Debug.LogException(new Exception("User try to create public room before SteamManager is initialized"));
                return;
            }

            if (!SteamManager.Instance.IsInitialized)
            {
                Debug.LogException(new Exception("User try to create public room before Steam is initialized"));
                return;
            }

            SteamManager.Instance.LobbyService.HostLobby(new LobbyHostOptions
            {
                IsPublic = true
            }).Forget();
        }
    }
}
