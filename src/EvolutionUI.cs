/*
 * Runs the evolution trait selection screen for a networked session started by EvolutionHolder,
 * which is queued as a shared UI. When shown, it fades in, plays a "Go" animation naming the
 * selecting player, moves that player's (or tombstone's) renderers onto a mask layer for a
 * dedicated Cinemachine camera, then reveals one card per random trait, interactive only for that
 * player. On the server a 20-second limiter auto-picks on timeout. Every choice goes through
 * EvolutionHolder, whose OnSelected callback animates the cards and, once enough choices exist,
 * calls HideAsync to restore layers, stop the camera loop and, on the server, end the session.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using R3;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;
using UnityUtility.MSingletons;
using UnityUtility.Tools.Cam;

public class EvolutionUI : MonoBehaviour, ISharedUI
{
    [SerializeField]
    private Canvas canvas;
    [SerializeField]
    private CanvasGroup canvasGroup;
    [SerializeField]
    private Camera playerCamera;
    [SerializeField]
    private Unity.Cinemachine.CinemachineCamera cineMachineCamera;
    [SerializeField]
    private RawImage playerImage;

    [SerializeField]
    private GameObject fadeUI;
    
    [SerializeField]
    private string _goText = "Go!";
    
    public string GoText => _goText;
    
    /// <summary>
    /// Set only after a non-empty session passes the check in ShowUIAsync; the cards read their
    /// traits from it.
    /// </summary>
    private EvolutionSession _currentSession;
    private ManagedUIWithCallback? _managedUI;
    
    /// <summary>
    /// Assigned in OnLocalPlayerInitialized, so any method using it needs the local player to have
    /// been initialized first.
    /// </summary>
    private EvolutionHolder _evolutionHolder = null!;
    
    /// <summary>
    /// Linked to destroyCancellationToken, so either HideAsync's Cancel or destroying this object
    /// ends the manual Cinemachine loop.
    /// </summary>
    private CancellationTokenSource? _cancellationTokenSource;
    
    /// <summary>
    /// Transforms moved to MaskPlayer, kept so HideAsync can return each to Player or Item.
    /// </summary>
    private readonly List<Transform> _maskedPlayerParts = new();
    private readonly List<Transform> _maskedItemParts = new();

    /// <summary>
    /// Set by the first choice, from a click or from the network callback; blocks SelectCallback
    /// and AutoSelectAsync from submitting a second one.
    /// </summary>
    private bool _hasSelected;
    /// <summary>
    /// Makes HideAsync run once per showing; cleared in ShowUIAsync only after the cards are up.
    /// </summary>
    private bool _isHiding;

    /// <summary>
    /// Cancelling this stops an in-flight canvas fade, so a fade-in and a fade-out never run
    /// together.
    /// </summary>
    private CancellationTokenSource? _uiCancellationTokenSource;

    /// <summary>
    /// Filled at the end of ShowUIAsync; AutoSelectAsync draws its random index from its Count.
    /// </summary>
    private List<EvolutionSelectUI> selections = null!;
    
    private void Awake()
    {
        canvas.gameObject.SetActive(false);
        canvasGroup.alpha = 0;
        
        ResetUI();
        
        // EvolutionHolder's events are subscribed only after the local player exists, through this
        // event.
        PlayerManager.OnLocalPlayerInitialized += OnLocalPlayerInitialized;
        fadeUI.SetActive(false);
        
        // Hide requests from the managed UI system end up in HideAsync.
        _managedUI = new ManagedUIWithCallback(transform);
        _managedUI.OnHide += Hide;
    }

    private void OnLocalPlayerInitialized()
    {
        _evolutionHolder = NetworkSingleton<EvolutionHolder>.Instance;
        _evolutionHolder.OnSelectSessionStarted += OnUpgradeSessionStarted;
        _evolutionHolder.OnSelected += OnUpgradeSelected;
    }

    private void OnDestroy()
    {
        PlayerManager.OnLocalPlayerInitialized -= OnLocalPlayerInitialized;
    }

    private void ResetUI()
    {
        playerCamera.gameObject.SetActive(false);
        cineMachineCamera.gameObject.SetActive(false);
        canvas.gameObject.SetActive(false);
        canvasGroup.alpha = 0f;
        
        foreach (var upgradeSelection in this.GetComponentsInChildren<NexusUpgradeSelectionUI>(true))
        {
            upgradeSelection.ResetUI();
        }
    }

    private Player GetPlayer(int playerId)
    {
        // First throws if no player has this id.
        return PlayerManager.Players.First(x => x.PlayerId == playerId).Player!;
    }
    
    private void Hide()
    {
        HideAsync().Forget();
    }
    
    /// <summary>
    /// Queues the canvas instead of showing it; the shared UI queue later calls ShowUIAsync with
    /// the session id.
    /// </summary>
    private void OnUpgradeSessionStarted(EvolutionSession session) => this.EnqueueUI(canvas.gameObject, session.Id);
    
    public async UniTask ShowUIAsync()
    {
        // Cancels a fade still running from an earlier show or hide before starting a new one.
        if (_uiCancellationTokenSource != null)
        {
            _uiCancellationTokenSource.Cancel();
            _uiCancellationTokenSource.Dispose();
        }
        _uiCancellationTokenSource = new CancellationTokenSource();
        
        canvas.gameObject.SetActive(true);
        // SetUpdate(true) runs the tween on unscaled time, so it still plays when Time.timeScale
        // is zero.
        await canvasGroup.DOFade(1, 0.25f).SetUpdate(true).WithCancellation(_uiCancellationTokenSource.Token);
        
        var session = _evolutionHolder.CurrentSession;
        var player = GetPlayer(session.PlayerId);
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Evolution,
            AudioType = AudioType.UISFX,
            Volume = 2.0f,
            Pitch = 1.0f,
            Loop = false
        });

        await MonoSingleton<UpgradeGo>.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(player.PlayerObjectController.Username));
        fadeUI.SetActive(true);
        
        // An empty session tears the screen straight down and dequeues, so the next queued UI can
        // run; _isHiding blocks a later HideAsync.
        if (session.Id == Ulid.Empty)
        {
            Debug.LogError("Session is empty");
            _isHiding = true;
            fadeUI.SetActive(false);
            canvasGroup.alpha = 0f;
            canvas.gameObject.SetActive(false);
            this.DequeueUI();
            return;
        }

        _currentSession = session;
        _cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        
        // Defaults to the player's center; a dead player waits for a tombstone and follows its
        // item sprite instead.
        var transform = player.Center;

        AddObjectToMask(player.gameObject);
        if (player.IsDead)
        {
            await UniTask.WaitUntil(player, b => b.Tombstone);
            AddObjectToMask(player.Tombstone.gameObject);
            transform = player.Tombstone.TombStoneItem.itemSpriteTransform;
        }
        
        // Forgotten on purpose: it runs until HideAsync cancels _cancellationTokenSource.
        ManualCameraUpdateAsync(Define.MainCam, _cancellationTokenSource).Forget();
        
        cineMachineCamera.gameObject.SetActive(true);
        cineMachineCamera.Follow = transform;
        playerCamera.gameObject.SetActive(true);

        // Waits one frame after enabling the cameras before showing the RawImage.
        await UniTask.Yield();
        
        playerImage.gameObject.SetActive(true);

        await UniTask.WaitForSeconds(1);
        
        // Select 들 보여주기
        var selections = this.GetComponentsInChildren<EvolutionSelectUI>(true);
        // Card i shows RandomTraits[i], so there must be at least as many traits as cards; each
        // waits 0.05 s, so with three cards the last starts about 0.15 s in.
        for (var index = 0; index < selections.Length; index++)
        {
            var selection = selections[index];
            await UniTask.Delay(TimeSpan.FromSeconds(0.05));
            selection.ShowAsync(SelectCallback, _currentSession.RandomTraits[index].TraitData, session.PlayerId == LocalPlayer.Player.Id).Forget();
        }

        await UniTask.Delay(0.3f.AsSeconds());
        // Reset only once the cards exist, so neither a timeout nor a hide acts on a half-built
        // screen.
        _hasSelected = false;
        _isHiding = false;
        foreach (var select in selections)
        {
            select.UISelectable.SetInteractable(session.PlayerId == LocalPlayer.Player.Id);
        }

        // Copies the local array into the field of the same name, which AutoSelectAsync reads.
        this.selections = selections.ToList();
        
        // Only the server starts the 20-second limiter, shown to PlayerManager.Daddy.
        if (NetworkServer.active)
        {
            NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut += TimeOut;
            NetworkSingleton<SharedUIHelper>.Instance.Show(PlayerManager.Daddy, 20.0f, SharedEdgeUIType.KingIsSelecting);
        }
    }

    private void TimeOut() => AutoSelectAsync().Forget();
    /// <summary>
    /// Unsubscribes first, so one timeout triggers one pass. It rechecks _hasSelected after 0.9 s
    /// so a choice arriving meanwhile wins; Random.Range on ints excludes the upper bound, giving 0
    /// to Count - 1, and only the server submits it.
    /// </summary>
    private async UniTask AutoSelectAsync()
    {
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        
        if (_hasSelected) return;
        
        foreach (var selection in selections)
            selection.UISelectable.SetInteractable(false);
        
        await UniTask.WaitForSeconds(0.9f);
        if (_hasSelected) return;
        
        var index = UnityEngine.Random.Range(0, selections.Count);
        if (NetworkServer.active)
        {
            _evolutionHolder.SelectUpgrade(index);
        }
    }
    
    /// <summary>
    /// The second check runs after the first has set MaskPlayer, so a transform found on Player is
    /// not also recorded as Item.
    /// </summary>
    private void AddObjectToMask(GameObject obj)
    {
        foreach (var child in obj.GetComponentsInChildren<Transform>(true))
        {
            if (child.gameObject.layer == LayerMask.NameToLayer("Player"))
            {
                _maskedPlayerParts.Add(child);
                child.gameObject.layer = LayerMask.NameToLayer("MaskPlayer");
            }
            if (child.gameObject.layer == LayerMask.NameToLayer("Item"))
            {
                _maskedItemParts.Add(child);
                child.gameObject.layer = LayerMask.NameToLayer("MaskPlayer");
            }
        }
    }

    /// <summary>
    /// Drives the brain by hand every frame while the token is live, then restores its previous
    /// update method.
    /// </summary>
    async UniTask ManualCameraUpdateAsync(Camera camera, CancellationTokenSource cancellationTokenSource)
    {
        var brain = camera.GetComponent<CinemachineBrain>();
        var previousUpdateMethod = brain.UpdateMethod;
        
        brain.UpdateMethod = CinemachineBrain.UpdateMethods.ManualUpdate;
        
        while (!cancellationTokenSource.Token.IsCancellationRequested)
        {
            brain.ManualUpdate();
            await UniTask.Yield();
        }
        brain.UpdateMethod = previousUpdateMethod;
    }
    
    /// <summary>
    /// First click wins; further clicks are ignored until the next show.
    /// </summary>
    private void SelectCallback(int index)
    {
        if (_hasSelected) return;
        _hasSelected = true;
        
        _evolutionHolder.SelectUpgrade(index);
    }

    /// <summary>
    /// Runs when EvolutionHolder reports a choice. The card whose sibling index equals index plays
    /// its selected animation, so child order must match trait order. The screen stays open while
    /// ChoiceCount is below CurrentChoices.Length.
    /// </summary>
    private void OnUpgradeSelected(int index)
    {
        _hasSelected = true;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
        foreach (var selection in this.GetComponentsInChildren<EvolutionSelectUI>(true))
        {
            selection.UISelectable.SetInteractable(false);
            
            if (selection.transform.GetSiblingIndex() == index)
                selection.OnSelectedAsync().Forget();
            else selection.HideAsync().Forget();
        }
        
        if (_evolutionHolder.CurrentSession.ChoiceCount < _evolutionHolder.CurrentSession.CurrentChoices.Length)
            return;
        
        HideAsync().Forget();
    }
    
    public async UniTask HideAsync()
    {
        if (_isHiding) return;
        _isHiding = true;
        playerCamera.gameObject.SetActive(false);
        playerImage.gameObject.SetActive(false);
        _cancellationTokenSource.Cancel();

        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
        
        // Gives the card hide animations UISelectable.HideDelay plus 0.2 s before the shared UI
        // and camera go away.
        await UniTask.WaitForSeconds(UISelectable.HideDelay);
        await UniTask.WaitForSeconds(0.2f);
        if (NetworkServer.active)
        {
            NetworkSingleton<SharedUIHelper>.Instance.Hide();
        }
        cineMachineCamera.gameObject.SetActive(false);
        
        // A fresh source for the fade-out cancels any fade-in still running.
        _uiCancellationTokenSource?.Cancel();
        _uiCancellationTokenSource?.Dispose();
        _uiCancellationTokenSource = new CancellationTokenSource();
        await canvasGroup.DOFade(0, 0.25f).SetUpdate(true).WithCancellation(_uiCancellationTokenSource.Token);

        // Layers are restored only after the fade-out, so the masked player stays visible on the
        // canvas until it is gone.
        foreach (var transform in _maskedPlayerParts)
        {
            transform.gameObject.layer = LayerMask.NameToLayer("Player");
        }
        _maskedPlayerParts.Clear();
        
        foreach (var transform in _maskedItemParts)
        {
            transform.gameObject.layer = LayerMask.NameToLayer("Item");
        }
        _maskedItemParts.Clear();
        
        // Only the server ends the session, after layers are restored.
        if (NetworkServer.active)
        {
            _evolutionHolder.EndUpgradeSession();
        }
        
        fadeUI.SetActive(false);
        canvas.gameObject.SetActive(false);
        // Frees the queue slot so the next shared UI can show.
        this.DequeueUI();
    }
}
