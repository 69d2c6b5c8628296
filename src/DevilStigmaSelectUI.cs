/*
 * Runs the networked devil-stigma pick. The server rolls one Devil stigma per card and broadcasts
 * their ids. Each client then shows the cards in a stagger, and only server-side cards accept
 * input. A click or a timeout ends in OnSelected on the server, which records stats, applies the
 * stigma after the pack animation and calls RpcSelected. Every client then plays the choice, flies
 * the icon and hides. The canvas is enqueued with the shared UI queue and dequeued once hidden.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using Data.Stigma;
using DG.Tweening;
using CyvaVan.Data;
using Mirror;
using R3;
using UnityEngine;
using UnityEngine.Serialization;
using ZLinq;
using Random = UnityEngine.Random;

[SingletonLifeTime(LifeTime.Scene)]
public class DevilStigmaSelectUI : NetworkSingleton<DevilStigmaSelectUI>, ISharedUI
{
    [SerializeField] private Canvas canvas;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private List<DevilStigmaElementUI> stigmaUIList = new();

    [FormerlySerializedAs("_goText")] [SerializeField] private string goText = "Go!";
    [SerializeField] private GameObject fadeUI;
    [SerializeField] private RectTransform stigmaPanel;
    /// <summary>
    /// Holds the card submit subscriptions. It is recreated on each showing in
    /// ShowCardsAnimationAsync and disposed once a card is chosen.
    /// </summary>
    private DisposableBag _disposables = new DisposableBag(3);

    private Player _currentSelectOwner = null;
    public string GoText => goText;

    protected override void Awake()
    {
        base.Awake();
        // Starts hidden, with alpha 0, the fade overlay off and the panel and cards reset.
        ResetUI();
    }

    #region show

    [ClientRpc]
    public void RpcShowUI(Ulid ulid)
    {
        this.EnqueueUI(canvas.gameObject, ulid);
    }

    public async UniTask ShowUIAsync()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.EvilLaughs,
            AudioType = AudioType.UISFX,
            Volume = 2,
            Pitch = 1,
            Loop = false
        });

        GameEvent.Invoke<InGameEvent.Game.BadgeRefreshEvent>(new InGameEvent.Game.BadgeRefreshEvent());
        var daddy = PlayerManager.Daddy;
        // Cards are only revealed after the Go animation finishes; its text is the localized
        // GoText formatted with the Daddy player's username.
        await MonoSingleton<UpgradeGo>.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(daddy.PlayerObjectController.Username));
        _currentSelectOwner = PlayerManager.Daddy;
        fadeUI.SetActive(true);
        canvas.gameObject.SetActive(true);
        canvasGroup.alpha = 1;

        foreach (DevilStigmaElementUI ui in stigmaUIList)
        {
            ui.gameObject.SetActive(true);
        }

        // Every client subscribes to the timeout. The handler is removed again on auto-select, on
        // selection and on hide.
        SharedUIHelper.Instance.UITimeLimiter.OnTimeOut += TimeOut;

        if (NetworkServer.active)
        {
            // Only the server starts the 20-second timer and rolls the stigmas, sending ids so
            // that clients resolve them from the Database.
            SharedUIHelper.Instance.Show(_currentSelectOwner, 20f, SharedEdgeUIType.KingIsSelecting);
            var stigmaDataArray = GetDevilStigmaDataList();
            RpcShowCards2(stigmaDataArray.Select(x => x.Id).ToArray());
        }
    }

    private async UniTask AutoSelectAsync()
    {
        MakeCardsUnavailable();
        SharedUIHelper.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        // Here ignoreTimeScale is true, so the 0.9 s pause runs even while time is paused.
        await UniTask.WaitForSeconds(0.9f, true);

        if (NetworkServer.active)
        {
            // The upper bound is exclusive: with three cards, the index is 0, 1 or 2.
            var randomIndex = Random.Range(0, stigmaUIList.Count);
            OnSelected((randomIndex, stigmaUIList[randomIndex]));
        }
    }

    [ClientRpc]
    private void RpcShowCards2(string[] stigmaDataArray)
    {
        // Every client receives this RPC, so the server check records the offered stigmas only
        // once.
        if (NetworkServer.active)
        {
            StatisticCollector.Collect("devilStigmaOffered", new
            {
                offered_stigmas = stigmaDataArray.Select(id => new { stigma_id = id }).ToArray()
            });
        }

        // The ids keep their order, so card i shows the stigma sent at index i.
        ShowCardsAsync(stigmaDataArray.Select(Database.Search<Data.Stigma.Stigma>).ToArray()).Forget();
    }

    private async UniTask ShowCardsAsync(Data.Stigma.Stigma[] stigmaDataArray)
    {
        await ShowCardsAnimationAsync(stigmaDataArray);
        MakeCardsAvailable();
    }

    private void MakeCardsAvailable()
    {
        foreach (DevilStigmaElementUI ui in stigmaUIList)
        {
            // Cards accept input only where a server is active, so the host makes the pick.
            ui.SetInteractable(NetworkServer.active);
        }
    }

    private void MakeCardsUnavailable()
    {
        foreach (DevilStigmaElementUI ui in stigmaUIList)
        {
            ui.SetInteractable(false);
        }
    }

    private async UniTask ShowCardsAnimationAsync(Data.Stigma.Stigma[] stigmaDataArray)
    {
        _disposables = new DisposableBag(3);
        var index = 0;
        // Card i takes stigmaDataArray[i], so the array needs at least as many entries as
        // stigmaUIList.
        while (index < stigmaUIList.Count)
        {
            var stigmaElementUI = stigmaUIList[index];
            stigmaElementUI.ShowUIAsync(index, stigmaDataArray[index]).Forget();
            _disposables.Add(stigmaElementUI.OnSubmitCommand.Subscribe(OnSelected));
            // Each card animates without being awaited, while this delay staggers the starts. With
            // three cards they start at 0, 0.1 and 0.2 s, and cards turn clickable at 0.5 s once
            // the final 0.2 s has passed.
            await UniTask.Delay(TimeSpan.FromSeconds(0.1f), true);
            index++;
        }

        await UniTask.Delay(TimeSpan.FromSeconds(0.2f), true);
    }


    private Data.Stigma.Stigma[] GetDevilStigmaDataList()
    {
        // Requests one random Devil-type stigma id per card from the StigmaHolder.
        return NetworkSingleton<Stigma.StigmaHolder>.Instance
            .GetRandomStigmasByType(stigmaUIList.Count, StigmaType.Devil)
            .Select(Database.Search<Data.Stigma.Stigma>).ToArray();
    }

    private void OnSelected((int, DevilStigmaElementUI) data)
    {
        // Only the server resolves the choice; clients hear of it through RpcSelected.
        if (!NetworkServer.active)
        {
            return;
        }

        MakeCardsUnavailable();
        var selectedStigma = stigmaUIList[data.Item1].stigmaDataUI.Stigma;
        if (selectedStigma != null)
        {
            StatisticCollector.Collect("devilStigmaSelected", new
            {
                selected_stigma_id = selectedStigma.Id,
                selected_stigma_index = data.Item1
            });
        }

        // Disposing the subscriptions stops further submits from reaching OnSelected again.
        _disposables.Dispose();

        WaitForPack(data).Forget();

        if (NetworkServer.active)
        {
            RpcSelected(data.Item1);
        }
    }

    /// <summary>
    /// 스티커 표창이 완료될 때까지 기다린 후 스티커를 적용합니다.
    /// </summary>
    /// <param name="data">선택된 스티커 정보</param>
    private async UniTask WaitForPack((int, DevilStigmaElementUI) data)
    {
        // 스티커 표창 애니메이션 관련 시간만큼 대기
        if (PackHaGoBagGi.IsExist)
        {
            // This waits the same SecDuration that PackGo waits before launching, plus Duration
            // for the flight. The stigma is therefore applied after the icon lands, and the wait
            // stops if this object is destroyed.
            await UniTask.WaitForSeconds(PackHaGoBagGi.Instance.SecDuration, true, cancellationToken: destroyCancellationToken);
            await UniTask.WaitForSeconds(PackHaGoBagGi.Instance.Duration, true, cancellationToken: destroyCancellationToken);
        }

        // 표창 완료 후 스티커 적용
        var stigmaData = data.Item2.stigmaDataUI.Stigma;
        if (stigmaData == null)
        {
            Debug.LogError($"Badge data not found for index {data.Item1}. Cannot apply badge.");
            return;
        }

        NetworkSingleton<Stigma.StigmaHolder>.Instance.ApplyNewStigma(stigmaData.Id);
    }

    #endregion

    [ClientRpc]
    private void RpcSelected(int index)
    {
        // Each client drops its timeout handler and stops the timer, so the auto-pick cannot fire
        // after a choice.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
        SelectedAsync(index);

        // The icon flies to the container only for stigmas not flagged IsRemoveImmediately.
        if (stigmaUIList[index] != null && stigmaUIList[index].stigmaDataUI != null &&
            stigmaUIList[index].stigmaDataUI.Stigma != null && !stigmaUIList[index].stigmaDataUI.Stigma.IsRemoveImmediately)
        {
            PackGo(index).Forget();
        }


        // Clients dispose their own subscriptions from ShowCardsAnimationAsync here.
        _disposables.Dispose();
    }

    private async UniTaskVoid PackGo(int index)
    {
        await UniTask.WaitForSeconds(PackHaGoBagGi.Instance.SecDuration, true,
            cancellationToken: this.destroyCancellationToken);

        var stigmaContainer = UI.StigmaContainer.StigmaContainer.Instance.GetInfo();
        if (stigmaContainer == null)
        {
            Debug.LogError("BadgeContainer image is null. Cannot pack.");
            return;
        }

        // Launches the selected card's icon image toward the container returned by GetInfo.
        PackHaGoBagGi.Instance.PackGoGo(stigmaUIList[index].stigmaDataUI.stigmaIconImage, stigmaContainer);
    }

    private void SelectedAsync(int index)
    {
        // The chosen card plays its selection while every card is disabled and the others hide.
        stigmaUIList[index].OnSelectedAsync().Forget();
        for (var i = 0; i < stigmaUIList.Count; i++)
        {
            var stigmaUI = stigmaUIList[i];
            stigmaUI.SetInteractable(false);
            if (i != index)
            {
                stigmaUI.HideAsync().Forget();
            }
        }

        if (!NetworkServer.active)
        {
            return;
        }

        // The server then tells all clients to run HideAsync.
        RpcHideUI();
    }

    private async UniTask HideAsync()
    {
        SharedUIHelper.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        SharedUIHelper.Instance.UITimeLimiter.Stop();
        // These two waits, UISelectable.HideDelay plus 0.5 s, follow time scale, unlike the other
        // delays here, and give the card animations time before the fade.
        await UniTask.WaitForSeconds(UISelectable.HideDelay);
        await UniTask.WaitForSeconds(0.5f);
        if (NetworkServer.active)
        {
            SharedUIHelper.Instance.Hide();
        }

        // The fade takes 0.25 s regardless of time scale. After it, the canvas is deactivated,
        // reset for the next showing and released from the UI queue.
        await canvasGroup.DOFade(0, 0.25f).SetUpdate(true);
        canvas.gameObject.SetActive(false);
        ResetUI();
        this.DequeueUI();
    }

    private void TimeOut()
    {
        // A timeout starts the auto-select on every client; each disables its cards, but only the
        // server picks.
        AutoSelectAsync().Forget();
    }

    [ClientRpc]
    private void RpcHideUI()
    {
        HideAsync().Forget();
    }

    private void ResetUI()
    {
        // Puts the panel back at the origin and at unit scale, and resets every card for reuse.
        stigmaPanel.anchoredPosition = new Vector2(0, 0);
        stigmaPanel.localScale = Vector3.one;
        fadeUI.SetActive(false);
        canvasGroup.alpha = 0;
        foreach (DevilStigmaElementUI ui in stigmaUIList)
        {
            ui.ResetUI();
        }
    }
}
