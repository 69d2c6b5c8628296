/*
 * A networked room event that carries the pieces of a suggestion prompt: a canvas group, a
 * background image, a badge display, a separate rendering canvas, an inspector-set go text, and
 * accept and decline buttons; it also implements ISharedUI.
 */
using System;
using Cysharp.Threading.Tasks;
using Mirror;
using Scripts.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Scripts.Room.Event.Devil
{
    public class SuggestEvent : RoomEvent, ISharedUI
    {
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Image background;

        [SerializeField] private BadgeUI badgeUI;
        [SerializeField] private CanvasGroup badgeCanvasGroup;
        [SerializeField] public Canvas renderingCanvas;
        [SerializeField] private string _goText = "Go!";
        [SerializeField] private Button acceptButton;
        [SerializeField] private Button declineButton;

        public string GoText => _goText;

        /// <summary>
        /// With None, the base trigger table always returns false, so RoomEvent.Update never calls
        /// OnCmdEventTriggered for this event.
        /// </summary>
        protected override EventTrigger Trigger => EventTrigger.None;

        private void Awake()
        {
        }

        public void TriggerUI()
        {
        }

        protected override void OnCmdEventTriggered()
        {
        }

        /// <summary>
        /// Mirror runs a ClientRpc on the clients when the server calls it, sending the badge id
        /// and a Ulid with the call.
        /// </summary>
        [ClientRpc]
        private void RpcShowUI(string badgeId, Ulid ulid)
        {
        }

        public async UniTask ShowUIAsync()
        {
        }

        public async UniTask HideUIAsync()
        {
        }

        public void OnEnable()
        {
        }

        public void Accept()
        {
        }

        [ClientRpc]
        private void RpcAccept()
        {
        }

        public void Decline()
        {
        }

        [ClientRpc]
        private void RpcDecline()
        {
        }
    }
}
