/*
 * Application-lifetime singleton that starts Steamworks in `Start`. Once `InitializeSteamworks`
 * returns without an error, it creates the `LobbyService` and loads save data and settings.
 * `Update` pumps Steam callbacks while initialized, and `OnApplicationQuit` disposes the lobby
 * service and shuts the client down. If `SteamClient.Init` throws, it pauses game time, opens the
 * store page and shows a modal. A real-time 10-second timer also shows a timeout modal, and both
 * modals lead to quitting.
 */
using System;
using System.Diagnostics;
using Cysharp.Threading.Tasks;
using EvraVo.ResultProcessing;
using Steamworks;
using UnityEngine;

namespace Steam
{
    [SingletonLifeTime(LifeTime.Application)]
    public class SteamManager : MonoSingleton<SteamManager>
    {
        public const uint MainAppId = 0;
        public uint AppId = MainAppId;
        
        private LobbyService _lobbyService;
        /// <summary>
        /// Reading this before `IsInitialized` is set throws `InvalidOperationException` rather
        /// than returning null.
        /// </summary>
        public LobbyService LobbyService => IsInitialized ? _lobbyService : throw new InvalidOperationException("Steamworks is not initialized");
        
        public bool IsInitialized { get; private set; }

        public static bool IsHaveMainApp => SteamApps.IsSubscribedToApp(MainAppId);
        
        private void Start()
        {
            if (InitializeSteamworks(AppId).IsErr(out Exception e))
            {
                UnityEngine.Debug.LogWarning(e);
                return;
            }
            
            _lobbyService = new LobbyService();
            
            GameSaveData.Load();
            Setting.Settings.Reload();
        }
        
        public void Update()
        {
            if (!IsInitialized) return;
            // Steamworks delivers its async results and events only while `RunCallbacks` is
            // pumped, so none arrive before initialization.
            SteamClient.RunCallbacks();
        }

        private Result<Exception> InitializeSteamworks(uint appId)
        {
            // A client that is already valid is marked initialized without calling `Init` again.
            if (SteamClient.IsValid)
            {
                IsInitialized = true;
                return Result.Ok();
            }
            
            try
            {
                SteamClient.Init(appId);
                // The send buffer is 1024 * 1024 * 5 = 5,242,880 bytes. A Nagle time of 0 sends
                // messages without waiting to batch them.
                SteamNetworkingUtils.SendBufferSize = 1024 * 1024 * 5;
                SteamNetworkingUtils.NagleTime = 0;
                
                IsInitialized = true;
                UnityEngine.Debug.Log($"[Steamworks] Initialized with AppId {appId}");
                
                return Result.Ok();
            }
            catch
            {
                IsInitialized = false;
                // Setting the time scale to 0 freezes scaled-time updates while the failure modal
                // is shown. This is why the timeout delay below ignores the time scale.
                UnityEngine.Time.timeScale = 0;
                
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = $"steam://store/{AppId}",
                        UseShellExecute = true,
                    });
                }
                catch
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = $"https://steampowered.com/app/{AppId}",
                        UseShellExecute = true,
                    });
                }
                
                // Both the timer and the modal's callback end in `QuitApplication`.
                QuitAfterTimeoutAsync().Forget();

                ModalManager.ShowModal("Error_SteamInitFailed", QuitApplication, null);
            }
            
            return Result.Ok();
        }

        private void QuitApplication()
        {
            Application.Quit();
        }

        private async UniTaskVoid QuitAfterTimeoutAsync()
        {
            // The `true` argument counts real time, because the time scale was set to 0 when this
            // started.
            await UniTask.Delay(TimeSpan.FromSeconds(10), true);

            ModalManager.ShowModal("Error_MessageTimeout", QuitApplication, null);
        }

        private void OnApplicationQuit()
        {
            // Nothing is torn down unless initialization succeeded. The lobby service is disposed
            // while the client is still valid, before `Shutdown`.
            if (!IsInitialized) return;
            
            _lobbyService.Dispose();
            SteamClient.Shutdown();
            UnityEngine.Debug.Log("Steamworks shutdown");
        }
    }
}
