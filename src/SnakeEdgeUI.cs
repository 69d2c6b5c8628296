/*
 * Shows a pooled on-screen edge indicator naming the current leader. Show fades the canvas in over
 * 0.3 seconds and colours the edges by whether the player is local. It sets the SelectAble
 * animator flag, shows either the "you are the leader" text or the leader's name, and starts a
 * loop firing the Beep trigger every _interval seconds. Hide fades out and ends the loop, and
 * despawning from the pool also ends it. OnSpawned attaches the UI camera and starts fully
 * transparent.
 */
using Cysharp.Threading.Tasks;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using System.Collections.Generic;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class SnakeEdgeUI : NetworkBehaviour, IPoolable, IPoolSpawn, IPoolDespawn
{
    [SerializeField] private Canvas _canvas;
    [SerializeField] private Animator _animator;
    [SerializeField] private CanvasGroup _canvasGroup;
    [SerializeField] private TextMeshProUGUI _textMeshPro;
    [SerializeField] private List<Image> _edgeImages = new();
    [SerializeField] private Color _normalColor = Color.white;
    [SerializeField] private Color _nopColor = Color.white;
    [SerializeField] private float _interval = 1f;
    private bool _isLocalPlayer;
    private CancellationTokenSource _cancellationTokenSource;
    private static readonly int BeepHash = Animator.StringToHash("Beep");
    private static readonly int SelectAbleHash = Animator.StringToHash("SelectAble");
    /// <summary>
    /// The stored handle lets a new fade cancel one already running, so Show and Hide do not fight
    /// over alpha.
    /// </summary>
    private MotionHandle _motionHandle;

    private string _userName = string.Empty;

    public void Show(Player player)
    {
        _userName = player.PlayerObjectController.Username;
        // The old fade is cancelled before the canvas check. Without a canvas group, Show ends
        // here, and neither colours nor the beep loop are set up.
        _motionHandle.TryCancel();
        if (!_canvasGroup)
        {
            return;
        }

        // Starting from the current alpha lets a half-finished fade continue smoothly. The
        // unscaled scheduler keeps it running while time is paused.
        _motionHandle = LMotion.Create(_canvasGroup.alpha, 1f, 0.3f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAlpha(_canvasGroup)
            .AddTo(_canvasGroup);
        _isLocalPlayer = player.isLocalPlayer;
        var color = _isLocalPlayer ? _normalColor : _nopColor;
        _edgeImages.ForEach(x => x.color = color);
        _animator.SetBool(SelectAbleHash, _isLocalPlayer);
        StartAsync();
    }

    private void StartAsync()
    {
        // Cancelling the previous source first means repeated Show calls run only one beep loop.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource = new CancellationTokenSource();

        EdgeUIAsync().Forget();
        if (!_isLocalPlayer)
        {
            UseNameUIAsync().Forget();
        }
        else
        {
            _textMeshPro.text = LanguageManager.Text("UI_YouAreTheLeader");
        }
    }

    private async UniTask UseNameUIAsync()
    {
        // The leader's stored username is inserted into the localized "UI_Leader" text.
        string result = LanguageManager.Text("UI_Leader").Format(_userName);
        _textMeshPro.text = result;
    }

    private async UniTask EdgeUIAsync()
    {
        if (_cancellationTokenSource == null)
        {
            return;
        }

        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            // The true argument ignores time scale, so with an _interval of 1 the trigger fires
            // every real second even while the game is paused.
            await UniTask.WaitForSeconds(_interval, true, cancellationToken: _cancellationTokenSource.Token);
            _animator.SetTrigger(BeepHash);
        }
    }

    public void Hide()
    {
        _motionHandle.TryCancel();
        if (!_canvasGroup)
        {
            return;
        }

        _motionHandle = LMotion.Create(_canvasGroup.alpha, 0f, 0.3f)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAlpha(_canvasGroup)
            .AddTo(_canvasGroup);
        // Cancelling makes the pending wait in EdgeUIAsync throw, which ends the beep loop.
        // Nulling the field lets the next Show create a fresh source.
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }

    public void OnSpawned()
    {
        // The canvas gets the UI camera on spawn and loses it on despawn. Alpha starts at 0, so
        // the UI appears only through Show's fade.
        _canvas.worldCamera = Define.UICam;
        _canvasGroup.alpha = 0f;
    }

    public void OnDespawned()
    {
        _canvas.worldCamera = null;
        _cancellationTokenSource?.Cancel();
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = null;
    }
}
