/*
 * Shows the public lobbies as pooled PublicRoomElement rows, fetched again on enable and whenever
 * Refresh is pressed, either through Update or through the control guide entry registered while
 * enabled. RefreshList swaps the whole set of rows in one pass behind a loading modal, and the
 * hidden prefab serves as the template whose parent receives the rows.
 */
using System.Collections.Generic;
using _02.Scripts;
using Cysharp.Threading.Tasks;
using Steam;
using UnityEngine;
using ZLinq;

namespace TitleMenu.MainMenu
{
    public class PublicRoomList : MonoBehaviour
    {
        [SerializeField] private PublicRoomElement roomElementPrefab;
        [SerializeField] private LanguageText noRoomText;

        private readonly List<PublicRoomElement> _roomElements = new List<PublicRoomElement>();
        private bool _isRefreshing;

        private void Awake()
        {
            // The prefab sits under the row container and is used only as a template, so it is
            // kept hidden.
            roomElementPrefab.gameObject.SetActive(false);
        }

        private void Update()
        {
            if (!Controls.Instance.UI.Refresh.WasPressedThisFrame())
            {
                return;
            }

            Refresh();
        }

        private void Refresh()
        {
            RefreshList().Forget();
        }

        private void OnEnable()
        {
            RefreshList().Forget();

            if (MonoSingleton<UIControlGuide>.IsExist)
            {
                MonoSingleton<UIControlGuide>.Instance.AddGuide(
                    Controls.Instance.UI.Refresh, "UI_ControlRefresh", Refresh);
            }
        }

        private void OnDisable()
        {
            // Rows go back to the pool on disable, skipping any already destroyed, so the next
            // enable starts from an empty list.
            foreach (PublicRoomElement roomElement in _roomElements)
            {
                if (roomElement != null)
                {
                    PoolManager.Release(roomElement.gameObject);
                }
            }

            _roomElements.Clear();

            if (MonoSingleton<UIControlGuide>.IsExist)
            {
                MonoSingleton<UIControlGuide>.Instance.RemoveGuide(
                    Controls.Instance.UI.Refresh, "UI_ControlRefresh", Refresh);
            }
        }

        private async UniTask RefreshList()
        {
            // A refresh requested during a fetch is dropped, not queued.
            if (_isRefreshing)
            {
                return;
            }

            _isRefreshing = true;

            try
            {
                ModalManager.ShowLoadingModal("UI_ModalLoadingLobbies");
                SteamLobby[] lobbies = await LobbyService.GetLobbiesAsync();

                // Old rows are released only after the fetch returns, so the previous list stays
                // visible under the modal until then.
                foreach (PublicRoomElement roomElement in _roomElements
                             .AsValueEnumerable()
                             .Where(roomElement => roomElement))
                {
                    PoolManager.Release(roomElement.gameObject);
                }

                _roomElements.Clear();

                foreach (SteamLobby lobby in lobbies)
                {
                    PublicRoomElement roomElement =
                        PoolManager.Get(roomElementPrefab, roomElementPrefab.transform.parent);
                    roomElement.gameObject.SetActive(true);
                    // A pooled row may already hold the same lobby object; ForceNotify makes it
                    // redraw even when this assignment raised no change.
                    roomElement.Lobby.Value = lobby;

                    // This prevents stale display values
                    roomElement.Lobby.ForceNotify();

                    _roomElements.Add(roomElement);
                }

                noRoomText.gameObject.SetActive(_roomElements.Count == 0);
            }
            finally
            {
                // The finally runs even if the fetch throws, and the flag is cleared only after
                // the modal has hidden.
                await ModalManager.HideLoadingModalAsync();
                _isRefreshing = false;
            }
        }
    }
}
