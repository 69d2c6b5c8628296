/*
 * Runs a networked screen where one player chooses one of several offered angel stigmas. The
 * server enqueues the canvas on every client through RpcShowUI. ShowUIAsync plays the intro, shows
 * the canvas and subscribes the timeout handler; on the server it also draws stigma ids and sends
 * them through RpcShowCards2, which every peer resolves and animates. A card click or a timeout
 * reaches OnSelected on the server, which applies the stigma after the pack delay and broadcasts
 * RpcSelected. That RPC hides the other cards and, from the server, triggers RpcHideUI, which
 * fades out, resets and dequeues the canvas. _disposables and _cardCount carry card state between
 * these steps.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using Cysharp.Threading.Tasks;
using Data.Stigma;
using Mirror;
using UnityEngine;
using Ulid = System.Ulid;
using R3;
using UnityEngine.Serialization;
using UnityEngine.UI;
using ZLinq;

[SingletonLifeTime(LifeTime.Scene)]
public class AngelBadgeSelectUI : NetworkSingleton<AngelBadgeSelectUI>, ISharedUI
{
    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private CanvasGroup canvasGroup;

    [SerializeField]
    private GameObject                fadeUI;
    [SerializeField]
    private RectTransform             stigmaPanel;
    [SerializeField]
    private List<DevilStigmaElementUI> stigmaUIList = new();

    /// <summary>
    /// Set to PlayerManager.Daddy on each show and passed to SharedUIHelper.Show as the selecting
    /// player.
    /// </summary>
    private Player _currentSelectOwner;

    [FormerlySerializedAs("_goText")]
    [SerializeField]
    private string goText = "Go!";

    /// <summary>
    /// Used as a LanguageManager key whose text is formatted with the selecting player's username.
    /// </summary>
    public         string  GoText => goText;

    /// <summary>
    /// Holds the OnSubmitCommand subscriptions of the cards shown. It is disposed once a choice is
    /// made, so later submits stop reaching OnSelected.
    /// </summary>
    private DisposableBag _disposables = new DisposableBag(3);
    /// <summary>
    /// Number of cards actually filled: the smaller of the card list size and the number of offered
    /// ids. AutoSelectAsync picks its random index in this range.
    /// </summary>
    private int _cardCount;

    protected override void Awake()
    {
        base.Awake();
        // Starts hidden: alpha 0, fade off and every card reset.
        ResetUI();
    }


    [ClientRpc]
    public void RpcShowUI(Ulid ulid)
    {
        // The canvas is handed to the shared UI queue under this id rather than being shown here.
        this.EnqueueUI(canvas.gameObject, ulid);
    }

    public async UniTask ShowUIAsync()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.AngelAhhh,
            AudioType = AudioType.UISFX,
            Volume = 1f,
            Pitch = 1f,
            Loop = false
        });
        GameEvent.Invoke(new InGameEvent.Game.BadgeRefreshEvent());
        // Awaited, so the canvas and cards appear only after the Go animation ends.
        await MonoSingleton<UpgradeGo>.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(PlayerManager.Daddy.PlayerObjectController.Username));
        _currentSelectOwner = PlayerManager.Daddy;
        fadeUI.SetActive(true);
        canvas.gameObject.SetActive(true);
        canvasGroup.alpha = 1f;
        foreach (var ui in stigmaUIList)
        {
            ui.gameObject.SetActive(true);
        }
        // Subscribed on every peer. It is removed in AutoSelectAsync, RpcSelected and HideAsync,
        // so one show fires at most one auto-pick.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut += TimeOut;
        if (NetworkServer.active)
        {
            // Only the server starts the 20-second limit for the selecting player.
            NetworkSingleton<SharedUIHelper>.Instance.Show(_currentSelectOwner, 20f, SharedEdgeUIType.KingIsSelecting);
        }
        // Clients stop here and get their cards from RpcShowCards2. Already-applied ids are
        // filtered out, so fewer ids than cards may be sent. For example, with 3 cards and one id
        // already applied, 2 ids are sent and _cardCount becomes 2.
        if (!NetworkServer.active) return;
        var stigmaData = GetAngelStigmaDataList();
        RpcShowCards2(stigmaData
           .AsValueEnumerable()
           .Where((x) => !NetworkSingleton<Stigma.StigmaHolder>.Instance.IsApplied(x.Id))
           .Select((x) => x.Id)
           .ToArray()
        );
    }

    private async UniTask AutoSelectAsync()
    {
        // Cards are locked and the handler is removed before the 0.9 s unscaled wait.
        MakeCardsUnavailable();
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        await UniTask.WaitForSeconds(0.9f, true);
        if (NetworkServer.active)
        {
            // With _cardCount 3 the index is 0, 1 or 2, since the int upper bound is exclusive.
            int randomIndex = UnityEngine.Random.Range(0, _cardCount);
            OnSelected((randomIndex, stigmaUIList[randomIndex]));
        }
    }

    [ClientRpc]
    void RpcShowCards2(string[] stigmaDataArray)
    {
        // The offer statistic is recorded once, on the server, even though this RPC runs on every
        // peer.
        if (NetworkServer.active)
            StatisticCollector.Collect("angelStigmaOffered", new
            {
                choices = stigmaDataArray.Select(id => new { id }).ToArray(),
            });
        // Each id is resolved to local Stigma data, and the card animation runs without being
        // awaited.
        ShowCardsAsync(stigmaDataArray
            .AsValueEnumerable()
            .Select(CyvaVan.Data.Database.Search<Data.Stigma.Stigma>)
            .ToArray()).Forget();
    }

    private async UniTask ShowCardsAsync(Data.Stigma.Stigma[] stigmaDataArray)
    {
        await ShowCardsAnimationAsync(stigmaDataArray);
        // Cards become clickable only on the server, because SetInteractable receives
        // NetworkServer.active.
        MakeCardsAvailable();
    }

    private void MakeCardsAvailable()
    {
        foreach (var t in stigmaUIList)
        {
            t.SetInteractable(NetworkServer.active);
        }
    }

    private void MakeCardsUnavailable()
    {
        foreach (var t in stigmaUIList)
        {
            t.SetInteractable(false);
        }
    }

    private async UniTask ShowCardsAnimationAsync(Data.Stigma.Stigma[] stigmaDataArray)
    {
        // A new bag is needed because the previous one was disposed after the last choice.
        _disposables = new DisposableBag(3);
        _cardCount = Math.Min(stigmaUIList.Count, stigmaDataArray.Length);
        for (int i = 0; i < _cardCount; i++)
        {
            var stigmaUI = stigmaUIList[i];
            // Only as many cards as stigmaDataArray has entries are filled. Extra cards get no
            // data.
            stigmaUI.ShowUIAsync(i, stigmaDataArray[i]).Forget();
            if (stigmaDataArray[i].RouletteType == RouletteType.GreatAngel)
            {
                stigmaUI.SetGreatAngel();
            }
            else
            {
                stigmaUI.SetAngel();
            }
            _disposables.Add(stigmaUI.OnSubmitCommand.Subscribe(OnSelected));
            // Cards enter 0.1 s apart, and 0.2 s more passes after the last one before the cards
            // are made available.
            await UniTask.Delay(TimeSpan.FromSeconds(0.1f), true);
        }
        await UniTask.Delay(TimeSpan.FromSeconds(0.2f), true);
    }

    /// <summary>
    /// Tries to return one stigma per card. Angel stigmas come first, and GreatAngel stigmas fill
    /// any shortfall. For example, with 3 cards and 2 Angel ids, 1 GreatAngel is requested. The
    /// result can still be shorter if both pools run out.
    /// </summary>
    private Data.Stigma.Stigma[] GetAngelStigmaDataList()
    {
        var count = stigmaUIList.Count;
        var angelStigmaList = NetworkSingleton<Stigma.StigmaHolder>.Instance
            .GetRandomStigmasByRouletteType(count, RouletteType.Angel)
            .AsValueEnumerable()
            .Select(CyvaVan.Data.Database.Search<Data.Stigma.Stigma>)
            .ToList();

        var remainingCount = count - angelStigmaList.Count;
        if (remainingCount > 0)
        {
            var greatAngelList = NetworkSingleton<Stigma.StigmaHolder>.Instance
                .GetRandomStigmasByRouletteType(remainingCount, RouletteType.GreatAngel)
                .Select(CyvaVan.Data.Database.Search<Data.Stigma.Stigma>);
            angelStigmaList.AddRange(greatAngelList);
        }

        var angelIndexList = angelStigmaList
            .Select((s, i) => (Stigma: s, Index: i))
            .Where((x) => x.Stigma.RouletteType == RouletteType.Angel)
            .Select((x) => x.Index)
            .ToList();
        // With roughly a 10% chance, and only when at least one Angel slot exists, one random
        // Angel slot is replaced by a GreatAngel.
        if (angelIndexList.Count > 0 && UnityEngine.Random.value < 0.1f)
        {
            var greatAngelResult = NetworkSingleton<Stigma.StigmaHolder>.Instance.GetRandomStigmasByRouletteType(1, RouletteType.GreatAngel).ToArray();
            if (greatAngelResult.Length > 0)
            {
                int targetIndex = angelIndexList[UnityEngine.Random.Range(0, angelIndexList.Count)];
                angelStigmaList[targetIndex] = CyvaVan.Data.Database.Search<Data.Stigma.Stigma>(greatAngelResult[0]);
            }
        }

        return angelStigmaList.ToArray();
    }

    private void OnSelected((int index, DevilStigmaElementUI ui) data)
    {
        // Only the server handles a choice; clients learn the outcome through RpcSelected.
        if (!NetworkServer.active)
            return;
        MakeCardsUnavailable();
        var stigma = stigmaUIList[data.index].stigmaDataUI.Stigma;
        if (stigma == null)
        {
            Debug.LogError("Selected stigma is null.");
            return;
        }
        StatisticCollector.Collect("angelStigmaSelected", new { id = stigma.Id, index = data.index });
        // Stops further card submits from reaching this method.
        _disposables.Dispose();
        // Runs without being awaited, so RpcSelected goes out at once while the stigma is applied
        // after the pack delay.
        WaitForPack(data).Forget();
        if (NetworkServer.active)
            RpcSelected(data.index);
    }

    private async UniTask WaitForPack((int index, DevilStigmaElementUI ui) data)
    {
        // When the pack animator exists, its SecDuration and then its Duration elapse in unscaled
        // time before the stigma is applied. Both waits are cancelled if this object is destroyed.
        if (PackHaGoBagGi.IsExist)
        {
            await UniTask.WaitForSeconds(PackHaGoBagGi.Instance.SecDuration, true, cancellationToken: destroyCancellationToken);
            await UniTask.WaitForSeconds(PackHaGoBagGi.Instance.Duration, true, cancellationToken: destroyCancellationToken);
        }

        var stigma = data.ui.stigmaDataUI.Stigma;
        if (stigma == null)
        {
            Debug.LogError($"Badge data not found for index {data.index}. Cannot apply badge.");
            return;
        }
        NetworkSingleton<Stigma.StigmaHolder>.Instance.ApplyNewStigma(stigma.Id);
    }

    [ClientRpc]
    private void RpcSelected(int index)
    {
        // Runs on every peer, stopping the shared timer so the timeout cannot auto-pick after this
        // choice.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
        SelectedAsync(index);
        // The pack animation is skipped when card data is missing or the stigma is flagged
        // IsRemoveImmediately.
        if (stigmaUIList[index] != null && stigmaUIList[index].stigmaDataUI != null &&
            stigmaUIList[index].stigmaDataUI.Stigma != null && !stigmaUIList[index].stigmaDataUI.Stigma.IsRemoveImmediately)
            PackGo(index).Forget();
        
        _disposables.Dispose();
    }

    private async UniTaskVoid PackGo(int index)
    {
        await UniTask.WaitForSeconds(PackHaGoBagGi.Instance.SecDuration, true, cancellationToken: destroyCancellationToken);
        // The container image is the target the chosen icon is packed into.
        var containerImage = UI.StigmaContainer.StigmaContainer.Instance.GetInfo();
        if (containerImage == null)
        {
            Debug.LogError("BadgeContainer image is null. Cannot pack.");
            return;
        }
        PackHaGoBagGi.Instance.PackGoGo(stigmaUIList[index].stigmaDataUI.stigmaIconImage, containerImage);
    }

    private void SelectedAsync(int index)
    {
        // The chosen card plays its selection animation while every other card hides; all cards
        // are locked.
        stigmaUIList[index].OnSelectedAsync().Forget();
        for (int i = 0; i < stigmaUIList.Count; i++)
        {
            var stigmaUI = stigmaUIList[i];
            stigmaUI.SetInteractable(false);
            if (i != index)
                stigmaUI.HideAsync().Forget();
        }
        // Only the server broadcasts the hide, so it is sent once.
        if (!NetworkServer.active)
            return;
        RpcHideUI();
    }

    private async UniTask HideAsync()
    {
        var uiHelper = NetworkSingleton<SharedUIHelper>.Instance;
        uiHelper.UITimeLimiter.OnTimeOut -= TimeOut;
        uiHelper.UITimeLimiter.Stop();
        // These waits use scaled time, unlike the unscaled waits elsewhere, so a paused time scale
        // delays the hide.
        await UniTask.WaitForSeconds(UISelectable.HideDelay);
        await UniTask.WaitForSeconds(0.5f);
        if (NetworkServer.active)
            uiHelper.Hide();
        // The fade ignores time scale, and the canvas is disabled only after it completes.
        await canvasGroup.DOFade(0f, 0.25f).SetUpdate(true);
        canvas.gameObject.SetActive(false);
        ResetUI();
        // Dequeued last, after the canvas is off and reset.
        this.DequeueUI();
    }

    private void TimeOut()
    {
        AutoSelectAsync().Forget();
    }

    [ClientRpc]
    private void RpcHideUI()
    {
        HideAsync().Forget();
    }

    private void ResetUI()
    {
        // Restores panel position, scale and every card so the next show starts from the same
        // state.
        stigmaPanel.anchoredPosition = new Vector2(0f, 0f);
        stigmaPanel.localScale = Vector3.one;
        fadeUI.SetActive(false);
        canvasGroup.alpha = 0f;
        foreach (var ui in stigmaUIList)
        {
            ui.ResetUI();
        }
    }
}
