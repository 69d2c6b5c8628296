/*
 * Drives one player's on-screen pointer on the results screen and mirrors its clicks to every
 * client. Only the owning client moves the pointer in Update, either from the mouse position or,
 * on a gamepad, from the selected UI element or the navigate stick. Press and release go through
 * server commands that fan out as client RPCs, and each RPC is gated on that client's _isShown
 * flag. A newly started client asks the server for the stored player id and nickname, and the
 * server answers that client alone by running Initialize there. Show and Hide toggle the visuals
 * and the flag that input and RPCs check.
 */
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UI.SharedPointers
{
    public class ResultSharedPointer : NetworkBehaviour
    {
        [SerializeField] private ParticleSystem clickEffect;
        [SerializeField] private TMP_Text nicknameText;
        /// <summary>
        /// Indexed by player id in Initialize; an id outside this array's range leaves the head
        /// sprite as it is.
        /// </summary>
        [SerializeField] private Sprite[] headSprites;
        /// <summary>
        /// Slot 0 is lit on release and slot 1 on press, and only for the pointer whose index is 0.
        /// </summary>
        [SerializeField] private Image[] stickImages;
        [SerializeField] private Image headImage;
        [SerializeField] private RectTransform pointerParent;
        /// <summary>
        /// Added to the local position once per frame during gamepad navigation, with no deltaTime
        /// factor, so it is in local units per frame.
        /// </summary>
        [SerializeField] private float pointerSpeed = 1f;
        [SerializeField] private int index;
        
        private int _playerId;
        private string _nickname;
        private bool _isShown;
        /// <summary>
        /// True only when index is 0; other pointers still play the click effect but never light a
        /// stick image.
        /// </summary>
        private bool IsHaveSelectionPermission => index == 0;

        private void Update()
        {
            // Remote copies skip all input handling and only get the z reset at the end of this
            // method.
            if (isOwned)
            {
                if (_isShown)
                {
                
                    switch(InputManager.InputType.Value)
                    {
                        case InputType.KeyboardAndMouse:
                        {
                            var position = Controls.Instance.UI.Point.ReadValue<Vector2>();
                            // Mouse screen pixels are mapped to world space through the UI camera,
                            // so the pointer sits under the hardware cursor.
                            transform.position =  Define.UICam.ScreenToWorldPoint(position);
                            break;
                        }
                        case InputType.Gamepad:
                        {
                            // Move only this local player's pointer.
                            var current = EventSystem.current.currentSelectedGameObject;

                            // With a selected element the pointer snaps to it; with none it is
                            // nudged by the navigate stick instead.
                            if (current != null)
                            {
                                // Try to get its RectTransform (UI element)
                                if (current.transform is RectTransform rect)
                                {
                                    // Convert rect position -> viewport point -> world point
                                    // Use the canvas's assigned camera.
                                    var canvas = rect.GetComponentInParent<Canvas>();
                                    // Leaving the switch here skips only the move; the click
                                    // checks below still run.
                                    if (canvas == null)
                                        break;

                                    var uiCamera = canvas.worldCamera; // may be null for Overlay canvases
                                    if (uiCamera == null)
                                        break;

                                    // The element's position goes through its own canvas camera
                                    // into viewport space and back out through UICam, so the
                                    // pointer lands on the same screen spot even when the two
                                    // cameras differ.
                                    var viewportPosition = uiCamera.WorldToViewportPoint(rect.position);
                            
                                    if(Define.UICam == null)
                                        break;
                                    
                                    var worldPos = Define.UICam.ViewportToWorldPoint(viewportPosition);
                                    worldPos.z = 1f; // keep consistent with UICam basis
                                    transform.position = worldPos;
                                }
                                else
                                {
                                    // Fallback: use world position of the transform
                                    var pos = current.transform.position;
                                    pos.z = 1f;
                                    transform.position = pos;
                                }
                            }
                            else
                            {
                                // Example: stick (1, 0), pointerSpeed 5 and local x 958 on a
                                // 1920-wide screen give 963, which the clamp below turns into 960.
                                var moveDelta = Controls.Instance.UI.Navigate.ReadValue<Vector2>();

                                var localPos = transform.localPosition;
                                localPos.x += moveDelta.x * pointerSpeed;
                                localPos.y += moveDelta.y * pointerSpeed;
                                // Bounds are half the screen size on either side of the parent's
                                // origin, in local units.
                                localPos.x = Mathf.Clamp(localPos.x, -Screen.width / 2f, Screen.width / 2f);
                                localPos.y = Mathf.Clamp(localPos.y, -Screen.height / 2f, Screen.height / 2f);
                                localPos.z = 1f;
                                transform.localPosition = localPos;
                            }

                            break;
                        }
                    }

                    // A press wins over a release in the same frame; both go through the server so
                    // every client sees the click.
                    if (Controls.Instance.UI.Click.WasPressedThisFrame())
                        CmdOnPointerDown();
                    else if (Controls.Instance.UI.Click.WasReleasedThisFrame())
                        CmdOnPointerUp();
                }
            }
            
            // Runs for every copy, owned or not, pinning local z to 1 after any movement above.
            var p = transform.localPosition;
            p.z = 1f;
            transform.localPosition = p;
        }

        /// <summary>
        /// No authority is required, so the server accepts these calls from any client and
        /// rebroadcasts them to all.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdOnPointerDown() => RpcOnPointerDown();
        [Command(requiresAuthority = false)]
        private void CmdOnPointerUp() => RpcOnPointerUp();

        [ClientRpc]
        private void RpcOnPointerDown()
        {
            // Each client checks its own flag, so a client that has not shown the pointers ignores
            // the click.
            if (!_isShown)
                return;
            
            DisableAllStickImages();

            if (IsHaveSelectionPermission)
            {
                stickImages[1].enabled = true;
            }
            
            // The effect plays for every shown pointer, whatever its index.
            clickEffect.Play();
        }

        [ClientRpc]
        private void RpcOnPointerUp()
        {
            if (!_isShown)
                return;
            
            DisableAllStickImages();
            
            if(IsHaveSelectionPermission)
                stickImages[0].enabled = true;
        }

        private void DisableAllStickImages()
        {
            foreach (var stick in stickImages)
                stick.enabled = false;
        }

        /// <summary>
        /// Runs on the server when the manager creates the pointer and on each client through
        /// TargetSync; the stored values are what CmdRequestSync later sends back.
        /// </summary>
        public void Initialize(int playerId, string username)
        {
            _playerId = playerId;
            _nickname = username;
            // isOwned is checked on the machine running this, so each client tints only its own
            // name with the rich-text color tag.
            nicknameText.text = isOwned ? $"<color=#6FDA60>{username}</color>" : username;

            // The manager passes -1 when the connection has no player id, which returns here and
            // keeps the current head sprite.
            if (playerId >= headSprites.Length || playerId < 0)
                return;

            headImage.sprite = headSprites[playerId];
        }

        public void Show()
        {
            _isShown = true;
            pointerParent.gameObject.SetActive(true);
            // Hides the system cursor while pointers are shown; the manager's HidePointer sets it
            // back.
            CursorManager.SetCursor(CursorType.None);
        }

        public void Hide()
        {
            _isShown = false;
            pointerParent.gameObject.SetActive(false);
        }

        public override void OnStopClient()
        {
            // Cleared so RpcOnPointerDown and RpcOnPointerUp return early on this client from here
            // on.
            _isShown = false;
            
            if(pointerParent != null)
                pointerParent.gameObject.SetActive(false);
        }

        public override void OnStartClient()
        {
            // Asks the server for the id and nickname, because a client that starts later never
            // ran the server-side Initialize.
            CmdRequestSync();
            // Parented under the manager without keeping world position, so the pointer takes the
            // manager's space; ShowPointers and HidePointer find pointers by scanning these
            // children.
            transform.SetParent(ResultSharedPointerManager.Instance.transform, false);
            transform.localScale = Vector3.one;
            // Starts hidden and is shown at once only if the game has already started.
            pointerParent.gameObject.SetActive(false);

            if (GameOverHandler.IsGameStarted)
            {
                Show();
            }
        }

        [Command(requiresAuthority = false)]
        private void CmdRequestSync(NetworkConnectionToClient sender = null)
        {
            // Replies to the calling connection alone with the values the server stored in
            // Initialize.
            TargetSync(sender, _playerId, _nickname);
        }

        [TargetRpc]
        private void TargetSync(NetworkConnectionToClient target, int playerId, string nickname)
        {
            Initialize(playerId, nickname);
        }
    }
}
