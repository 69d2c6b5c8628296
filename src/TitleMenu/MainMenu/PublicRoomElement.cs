/*
 * One row of the public lobby list: whenever its Lobby property changes, it shows the owner's
 * name, member count and estimated ping, and fires a match or mismatch UnityEvent based on the
 * lobby's version check. Clicking joins the lobby through SteamManager's LobbyService, but only
 * when a lobby is set and its version matches.
 */
using System;
using Cysharp.Text;
using Cysharp.Threading.Tasks;
using R3;
using Steamworks;
using Steam;
using UnityEngine;
using UnityEngine.Events;

namespace TitleMenu.MainMenu
{
    public class PublicRoomElement : MonoBehaviour
    {
        [SerializeField] private LanguageText lobbyNameText;
        [SerializeField] private TMPro.TMP_Text playerCountText;
        [SerializeField] private TMPro.TMP_Text pingText;

        public UnityEvent onVersionMatch = new UnityEvent();
        public UnityEvent onVersionMissMatch = new UnityEvent();
        public ReactiveProperty<SteamLobby> Lobby { get; private set; } = new ReactiveProperty<SteamLobby>();

        private void Awake()
        {
            // Subscribing also delivers the current value at once, which starts as null and is
            // ignored by OnLobbyChanged.
            Lobby.Subscribe(OnLobbyChanged);
        }

        private void OnLobbyChanged(SteamLobby lobby)
        {
            if (lobby == null)
            {
                return;
            }

            // A lobby without a ping location gets -1 and is shown as "-ms"; an estimate of 42 is
            // shown as "42ms".
            int ping = lobby.PingLocation.HasValue
                ? SteamNetworkingUtils.EstimatePingTo(lobby.PingLocation.Value)
                : -1;

            string ownerName = lobby.OwnerName;
            int memberCount = lobby.MemberCount;
            int maxMembers = lobby.MaxMembers;
            string pingString = (ping == -1 ? "-" : ping.ToString()) + "ms";

            lobbyNameText.SetParam(ownerName);
            playerCountText.text = ZString.Format("{0}/{1}", memberCount, maxMembers);
            pingText.text = pingString;

            if (lobby.IsVersionMatch)
            {
                onVersionMatch.Invoke();
            }
            else
            {
                onVersionMissMatch.Invoke();
            }
        }

        public void OnClick()
        {
            if (Lobby.Value == null)
            {
                return;
            }

            if (!Lobby.Value.IsVersionMatch)
            {
                return;
            }

            // The join task is fire-and-forget, so its result and errors are not observed here.
            MonoSingleton<SteamManager>.Instance.LobbyService.JoinLobby(Lobby.Value).Forget();
        }
    }
}
