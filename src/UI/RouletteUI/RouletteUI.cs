/*
 * A networked roulette overlay. The server calls Show, which sends a client RPC that queues the UI
 * on every client, and ShowUIAsync then fades the background, wheel and roll button in and
 * subscribes to the shared time limiter's timeout. RollRoulette on the server picks a piece and a
 * spin count and broadcasts them. Each client that gets the RPC spins the wheel, flashes the
 * chosen piece three times, hides the UI and applies the piece's result. isRollCommitted keeps the
 * server from rolling twice, isClientRollStarted keeps each client from spinning twice, and
 * ResetUI clears both before each showing.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using UnityEngine;
using EventSystem = UnityEngine.EventSystems.EventSystem;
using GameObject = UnityEngine.GameObject;
using Random = UnityEngine.Random;
using Ulid = System.Ulid;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace UI.RouletteUI
{
    public class RouletteUI : NetworkBehaviour, ISharedUI
    {
        [SerializeField] private UnityEngine.UI.Image background;
        [SerializeField] protected RoulettePieces pieces;

        [SerializeField] private CanvasGroup rouletteGroup;
        [SerializeField] private CanvasGroup rollButton;
        [SerializeField] private AnimationCurve rouletteCurve;
        [SerializeField] private Material emissionMaterial;
        /// <summary>
        /// Both ends of each range are inclusive, because y + 1 is passed as Random.Range's
        /// exclusive int upper bound. With (8, 16) the draw is 8 to 16, and odd values are then
        /// raised to even, so 9 to 15 become 10 to 16.
        /// </summary>
        [SerializeField] private Vector2 strongRollSpinCountRange = new(8, 16);
        [SerializeField] private Vector2 weakRollSpinCountRange = new(0, 4);

        /// <summary>
        /// Toggled together with the CanvasGroup flags, so nested controls cannot be clicked or
        /// navigated to while rolling is disabled.
        /// </summary>
        private UnityEngine.UI.Selectable[] rollButtonSelectables = Array.Empty<UnityEngine.UI.Selectable>();

        private const float Duration = 4;

        private bool isRollCommitted;
        private bool isClientRollStarted;

        private void Awake()
        {
            // The lookup includes inactive children because the button objects start hidden.
            rollButtonSelectables = rollButton.GetComponentsInChildren<UnityEngine.UI.Selectable>(true);
            gameObject.SetActive(false);
            // The object starts inactive and transparent until it is dequeued and shown.
            ResetUI();
        }

        [Server]
        public void Show()
        {
            RpcShowUI(Ulid.NewUlid());
        }

        [ClientRpc]
        private void RpcShowUI(Ulid ulid)
        {
            QueueUIStackExtension.EnqueueUI(this, gameObject, ulid);
        }

        private void ResetUI()
        {
            isRollCommitted = false;
            isClientRollStarted = false;
            SetRollButtonInteractable(false);
            background.gameObject.SetActive(false);
            rouletteGroup.gameObject.SetActive(false);
            rollButton.gameObject.SetActive(false);
            
            // Color is a struct, so it is copied, changed and assigned back.
            var backgroundColor = background.color;
            backgroundColor.a = 0f;
            background.color = backgroundColor;
            
            rouletteGroup.alpha = 0f;
            rollButton.alpha = 0f;
            // Restores the scale that TryBeginClientRoll tweens to zero, which matters when a
            // pooled instance is shown again.
            rollButton.transform.localScale = Vector2.one;
        }

        public async UniTask ShowUIAsync()
        {
            ResetUI();
        
            //FadeIn
            background.gameObject.SetActive(true);
            // Each fade is awaited in turn on the unscaled-time scheduler, so it still plays when
            // the time scale is zero. The background stops at 0.8 alpha, and HideUIAsync fades it
            // out from the same value.
            await LMotion.Create(0f, 0.8f, 0.5f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(background);
        
            rouletteGroup.gameObject.SetActive(true);
            await LMotion.Create(0f, 1f, 0.5f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToAlpha(rouletteGroup);
        
            rollButton.gameObject.SetActive(true);
            await LMotion.Create(0f, 1f, 0.5f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToAlpha(rollButton);

            // This handler is removed in AutoSelectAsync, RollRoulette and HideUIAsync, whichever
            // runs first.
            NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut += TimeOut;
            NetworkSingleton<SharedUIHelper>.Instance.Show(PlayerManager.Daddy, NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.limitTime, SharedEdgeUIType.KingIsSelecting);
            if (NetworkServer.active)
                NetworkSingleton<SharedUIHelper>.Instance.Show(PlayerManager.Daddy, NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.limitTime, SharedEdgeUIType.KingIsSelecting);

            // Only a host, which is both server and client, gets a usable roll button. Elsewhere
            // the button is disabled and any focus on it is dropped.
            var canRoll = CanLocalPlayerRoll();
            SetRollButtonInteractable(canRoll);
            if (!canRoll)
            {
                ClearRollButtonSelectionIfNeeded();
            }
        }

        private void TimeOut()
        {
            AutoSelectAsync().Forget();
        }

        private async UniTask AutoSelectAsync()
        {
            // Unsubscribing first means a repeated timeout cannot start a second auto-roll.
            NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
            
            // The wait uses unscaled time. isRollCommitted is checked afterwards because a manual
            // roll may land during the wait. A coin flip then picks a strong or weak roll.
            await UniTask.WaitForSeconds(0.9f, true);

            if (NetworkServer.active && !isRollCommitted)
            {
                RollRoulette(Random.value < 0.5f);
            }
        }

        public async UniTask HideUIAsync()
        {
            // Stopping the limiter here keeps a timeout from firing after the result is shown.
            NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
            NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
            // Both delays use scaled time, unlike the fades that follow.
            await UniTask.WaitForSeconds(UISelectable.HideDelay);
            
            await UniTask.WaitForSeconds(0.5f);
            if (NetworkServer.active)
                NetworkSingleton<SharedUIHelper>.Instance.Hide();
            
            // The elements fade out in the reverse of the fade-in order.
            SetRollButtonInteractable(false);
            await LMotion.Create(1, 0f, 0.5f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToAlpha(rollButton);
            rollButton.gameObject.SetActive(false);
            
            await LMotion.Create(1, 0f, 0.5f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToAlpha(rouletteGroup);
            rouletteGroup.gameObject.SetActive(false);
            
            await LMotion.Create(0.8f, 0f, 0.5f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(background);
            background.gameObject.SetActive(false);

            // Dequeuing lets the next queued UI show. Only the server returns the whole root
            // object to the pool.
            QueueUIStackExtension.DequeueUI(this);
            if (NetworkServer.active)
                NetworkPoolManager.Release(transform.root.gameObject);
        }

        public string GoText => "Go!";

        public void RollRoulette(bool isStrong)
        {
            if (!NetworkServer.active)
            {
                return;
            }

            // Makes a second call a no-op, whether it comes from the button or the timeout.
            if (isRollCommitted)
            {
                return;
            }

            isRollCommitted = true;
            NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
            NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
            // The second value is the wheel angle at which the chosen piece ends up.
            var (piece, angle) = pieces.GetRandomItem();

            var spinCount = isStrong
                ? Random.Range((int)strongRollSpinCountRange.x, (int)strongRollSpinCountRange.y + 1)
                : Random.Range((int)weakRollSpinCountRange.x, (int)weakRollSpinCountRange.y + 1);
            // Odd counts are rounded up, which can exceed the range maximum by one when y is odd.
            // For example, a range of (0, 5) can give 6.
            if ((spinCount & 1) == 1)
            {
                spinCount += 1;
            }

            // Only the index and scalar values cross the network. Clients look the piece up in
            // their own pieceData, so its order must match on every peer.
            RpcRollRoulette(piece.index, angle, spinCount, piece.angleThresholdWeight, piece.DisplayRatio);
        }
        
        [ClientRpc]
        protected virtual void RpcRollRoulette(uint index, float angle, int spinCount, float angleThreshold,
            float displayRatio)
        {
            // Ignores a repeated RPC for the same showing.
            if (!TryBeginClientRoll())
            {
                return;
            }

            RollRouletteAsync(pieces.pieceData[(int)index], angle, spinCount, angleThreshold, displayRatio).Forget();
        }

        /// <summary>
        /// Disables the button and shrinks it to zero with an in-bounce ease that is not awaited.
        /// It returns false if this client has already started a spin. Being protected, overrides
        /// of RpcRollRoulette can reuse it.
        /// </summary>
        protected bool TryBeginClientRoll()
        {
            if (isClientRollStarted)
            {
                return false;
            }

            isClientRollStarted = true;
            SetRollButtonInteractable(false);
            var motion = LMotion.Create((Vector2)rollButton.transform.localScale, Vector2.zero, 0.2f);
            motion = motion.WithScheduler(MotionScheduler.UpdateIgnoreTimeScale);
            motion.WithEase(Ease.InBounce).BindToLocalScaleXY(rollButton.transform);
            return true;
        }

        private bool CanLocalPlayerRoll()
        {
            return NetworkServer.active && isClient;
        }

        private void SetRollButtonInteractable(bool value)
        {
            rollButton.blocksRaycasts = value;
            rollButton.interactable = value;

            foreach (var selectable in rollButtonSelectables)
            {
                selectable.interactable = value;
            }
        }

        private void ClearRollButtonSelectionIfNeeded()
        {
            // The code returns early when there is no EventSystem or nothing is selected.
            if (EventSystem.current == null)
            {
                return;
            }

            var selected = EventSystem.current.currentSelectedGameObject;
            if (selected == null)
            {
                return;
            }

            // Clears the selection when the selected object is the button or any descendant of it.
            if (selected == rollButton.gameObject || selected.transform.IsChildOf(rollButton.transform))
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        protected async UniTask RollRouletteAsync(RoulettePieceData piece, float angle, int spinCount,
            float angleThreshold, float displayRatio)
        {
            // The target is negative, so the wheel turns toward decreasing z. For example, with
            // spinCount 10 and angle 45, to is -3555, so starting from 0 the wheel turns 3555
            // degrees over the 4 seconds, paced by rouletteCurve.
            var from = pieces.transform.eulerAngles.z % 360;
            var to = -360 * spinCount + angle;
            await LMotion.Create(from, to, Duration).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .WithEase(rouletteCurve).BindToEulerAnglesZ
                (pieces.transform);

            // The three flashes run one after another.
            for (var i = 0; i < 3; i++)
            {
                await SelectedPieceAnimationAsync(piece);
            }

            await HideUIAsync();

            // Only the server records the statistic. A null result or piece is reported as
            // "unknown".
            if (NetworkServer.active)
            {
                StatisticCollector.Collect("rouletteSpun", new
                {
                    resultType = piece.result?.GetType().Name ?? "unknown",
                    resultTarget = piece.piece?.name ?? "unknown"
                });
            }

            // The result is applied on every client that ran the spin, after the UI is hidden. It
            // gets the piece when one exists.
            if (piece.piece != null)
            {
                piece.result?.ApplyFromPiece(piece.piece);
            }
            else
            {
                piece.result?.Apply();
            }
        }

        private async UniTask SelectedPieceAnimationAsync(RoulettePieceData piece)
        {
            if (piece.piece == null)
            {
                Debug.LogError("Selected piece does not have a piece prefab assigned.");
                return;
            }

            // The clone is parented to the wheel's parent, not the spinning wheel, and moved to
            // the last sibling so it draws over the wheel at the source's world position and
            // rotation.
            var effectPiece = Instantiate(piece.piece, piece.piece.transform.position, piece.piece.transform.rotation,
                pieces.transform.parent);
            effectPiece.transform.SetAsLastSibling();

            if (effectPiece.image == null)
            {
                Debug.LogError("Effect piece does not have an Image component.");
                return;
            }

            effectPiece.image.color = Color.white;
            effectPiece.image.material = emissionMaterial;

            var rectTransform = (RectTransform)effectPiece.transform;

            // The fade to zero alpha and the grow to 1.1 scale both last 0.3 seconds. Only the
            // scale is awaited, since it ends at the same moment.
            var fade = LMotion.Create(1f, 0, 0.3f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
                .BindToColorA(effectPiece.image);
            var scale = LMotion.Create(Vector2.one, Vector2.one * 1.1f, 0.3f)
                .WithScheduler((MotionScheduler.UpdateIgnoreTimeScale))
                .BindToLocalScaleXY(rectTransform);
            await scale;
            // The clone is destroyed half a second later, so a flash can still be on screen as the
            // next one begins.
            Destroy(effectPiece.gameObject, 0.5f);
        }
    }
}
