/*
 * Runs a networked pick of one blessing badge. Each peer shows the canvas, plays the go animation
 * and subscribes to the shared 20-second limiter. The server draws weighted badge ids and sends
 * them to every client through RpcShowCards2, and each client reveals the cards locally. Only the
 * server's cards are clickable. A pick, or a random pick on timeout, applies the badge on the
 * server. It then broadcasts RpcSelected, and the server follows with RpcHideUI. _disposables
 * holds the cards' submit subscriptions from reveal until selection.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data.Badges;
using DG.Tweening;
using CyvaVan.Data;
using CyvaVan.Util;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using ObservableCollections;
using R3;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;

[SingletonLifeTimeAttribute(LifeTime.Scene)]
public class BadgeSelectUI : NetworkSingleton<BadgeSelectUI>, ISharedUI
{

    [SerializeField]
    private Transform content;

    [SerializeField]
    private Canvas canvas;

    [SerializeField]
    private CanvasGroup canvasGroup;

    [SerializeField]
    private GameObject fadeUI;

    [SerializeField]
    private RectTransform badgePanel;

    [SerializeField]
    private List<UpgradeElementUI> badgeUIList = new List<UpgradeElementUI>();

    [SerializeField]
    private string _goText = "Go!";

    private DisposableBag _disposables = new(3);

    private Player _currentSelectOwner;
    
    public string GoText => _goText;

    protected override void Awake()
    {
        base.Awake();
        // Starts hidden: alpha 0, fade off, panel at origin and cards reset.
        ResetUI();
    }

    [ClientRpc]
    public void RpcShowUI(Ulid ulid)
    {
        this.EnqueueUI(canvas.gameObject, ulid);
    }

    public async UniTask ShowUIAsync()
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.AngelAhhh,
            AudioType = AudioType.UISFX,
            Volume = 2f,
            Pitch = 1f,
            Loop = false,
        });
        
        // The go animation, formatted with the host player's username, finishes before the canvas
        // appears.
        await UpgradeGo.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(PlayerManager.Daddy.PlayerObjectController.Username));
        
        if (NetworkServer.active)
            _currentSelectOwner = PlayerManager.Daddy;
        
        fadeUI.SetActive(true);
        canvas.gameObject.SetActive(true);
        canvasGroup.alpha = 1;
        
        foreach (var upgradeUI in badgeUIList)
        {
            upgradeUI.gameObject.SetActive(true);
        }

        // Every peer subscribes, but only the server acts on the resulting auto pick.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut += TimeOut;
        if (NetworkServer.active)
        {
            NetworkSingleton<SharedUIHelper>.Instance.Show(_currentSelectOwner, 20, SharedEdgeUIType.KingIsSelecting);
        }
        
        // Clients stop here and wait for the server's RpcShowCards2 to supply the badges.
        if(!NetworkServer.active)
            return;
        
        var cardDataList = GetAngelCardDataList();
        
        RpcShowCards2(cardDataList.AsValueEnumerable().Select(x => x.Id).ToArray());
    }

    private async UniTask AutoSelectAsync()
    {
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        // Cards are locked before the 0.9-second unscaled pause, so nobody can pick during it.
        MakeCardsUnavailable();
        
        await UniTask.WaitForSeconds(0.9f, true);
        
        if (NetworkServer.active)
        {
            // The integer Random.Range excludes the upper bound, so the index is 0 to Count-1.
            var randomIndex = Random.Range(0, badgeUIList.Count);
            OnSelected((randomIndex, badgeUIList[randomIndex]));
        }
    }

    [ClientRpc]
    private void RpcShowCards2(string[] badgeDataArray)
    {
        // Ids are resolved against each peer's local database, so all peers show the same badges
        // in the same order.
        ShowCardsAsync(badgeDataArray.AsValueEnumerable().Select(Database.Search<Data.Badges.Badge>).ToArray()).Forget();
    }

    private IEnumerable<string> GetRandomAngelBadges(int count)
    {
        // With a day cycle the index is DayCount+1; otherwise it is the current floor plus 15, so
        // floor 2 gives 17. It is then clamped to the TrialBadgePercent row count, so with 10 rows
        // it becomes 10.
        var currentDay = NetworkSingleton<DayCycleManager>.IsExist
            ? (uint)(NetworkSingleton<DayCycleManager>.Instance.DayCount + 1)
            : NetworkSingleton<Floor.Underworld>.Instance.CurrentFloor.CurrentValue + 15;

        var maxDay = (uint)Database.GetAll<TrialBadgePercent>().Count;
        if (currentDay > maxDay)
            currentDay = maxDay;

        var upgradeRatioData = Database.Search<BlessingBadgePercent>(currentDay.ToString());

        var willRemoveBadges = new List<Data.Badges.Badge>();
        // The pool holds enabled, in-game Blessing badges that BadgeHolder also reports as
        // enabled.
        willRemoveBadges.AddRange(Database.GetAll<Data.Badges.Badge>()
            .Where(x => x.IsEnabled)
            .Where(x => x.IsInGame)
            .Where(x => x.Category == BadgeCategory.Blessing)
            .Where(x => NetworkSingleton<BadgeHolder>.Instance.GetBadge(x.Id).IsEnabled).ToArray());
        // Weights are keyed by RootUpgrade, and a missing key counts as 0.
        var remainingRatio = willRemoveBadges.Sum(x => upgradeRatioData.Badge.GetValueOrDefault(x.RootUpgrade, 0));
        var result = new List<string>();

        // This is a roulette draw without replacement. With weights 2, 3 and 5 the total is 10. A
        // threshold of 4 skips at cumulative 2 and picks the second badge at 5. The pool then
        // drops that badge, leaving a total of 7. An empty pool adds nothing.
        for (var i = 0; i < count; i++)
        {
            var threshold = Random.Range(0f, remainingRatio);
            var currentRatio = 0f;

            foreach (var badge in willRemoveBadges)
            {
                currentRatio += upgradeRatioData.Badge.GetValueOrDefault(badge.RootUpgrade, 0);
                if (currentRatio < threshold) continue;

                result.Add(badge.Id);
                // Removing inside the foreach is followed at once by break, before the enumerator
                // advances.
                willRemoveBadges.Remove(badge);
                remainingRatio -= upgradeRatioData.Badge.GetValueOrDefault(badge.RootUpgrade, 0);
                break;
            }
        }

        return result.ToArray();
    }

    private async UniTask ShowCardsAsync(Data.Badges.Badge[] badgeDataArray)
    {
        await ShowCardsAnimationAsync(badgeDataArray);
        MakeCardsAvailable();
    }

    private void MakeCardsAvailable()
    {
        // NetworkServer.active is true only on the server, so only the host can click.
        foreach (var b in badgeUIList)
            b.SetInteractable(NetworkServer.active);
    }
    
    private void MakeCardsUnavailable()
    {
        foreach (var b in badgeUIList)
            b.SetInteractable(false);
    }

    private async UniTask ShowCardsAnimationAsync(Data.Badges.Badge[] badgeDataArray)
    {
        // A fresh bag is created for each reveal, and RpcSelected disposes it.
        _disposables = new DisposableBag(3);
        for (var i = 0; i < badgeUIList.Count; ++i)
        {
            var upgradeUI = badgeUIList[i];
            // Cards appear 0.1 seconds apart, with a further 0.2 seconds before they become
            // clickable.
            upgradeUI.ShowUIAsync(i, badgeDataArray[i]).Forget();
            _disposables.Add(upgradeUI.OnSubmitCommand.Subscribe(OnSelected));
            await UniTask.Delay(TimeSpan.FromSeconds(0.1f), true);
        }

        await UniTask.Delay(TimeSpan.FromSeconds(0.2f), true);
    }

    private Data.Badges.Badge[] GetAngelCardDataList()
    {
        return GetRandomAngelBadges(badgeUIList.Count).AsValueEnumerable().Select(Database.Search<Data.Badges.Badge>).ToArray();
    }

    private void OnSelected((int, UpgradeElementUI) data)
    {
        if (!NetworkServer.active)
            return;
        // Locking first keeps a second submit from applying another badge.
        MakeCardsUnavailable();
        // The badge is read back from the card itself rather than from the drawn list.
        var badgeData = badgeUIList[data.Item1].badgeUI.Badge;
        if (badgeData == null)
        {
            Debug.LogError($"Badge data not found for index {data.Item1}");
            return;
        }
        
        NetworkSingleton<BadgeHolder>.Instance.ServerApplyBadge(badgeData.Data.Id); // 서버에서 뱃지 추가
        RpcSelected(data.Item1);
    }

    [ClientRpc]
    private void RpcSelected(int index)
    {
        SelectedAsync(index).Forget();
        TutorialActionTracker.MarkCompleted(TutorialAction.TeamUpgrade);
        // Dropping the subscriptions stops later submits from reaching OnSelected.
        _disposables.Dispose();
    }

    private UniTask SelectedAsync(int index)
    {
        // The chosen card plays its selected scale while every other card hides.
        badgeUIList[index].OnSelectedAsync().Forget();
        for (var i = 0; i < badgeUIList.Count; ++i)
        {
            var upgradeUI = badgeUIList[i];
            upgradeUI.SetInteractable(false);
            if (i != index)
            {
                upgradeUI.HideAsync().Forget();
            }
        }
        
        // Only the server broadcasts the hide, which reaches the host too.
        if (!NetworkServer.active)
            return UniTask.CompletedTask;
        
        RpcHideUI();
        
        return UniTask.CompletedTask;
    }

    public async UniTask HideAsync()
    {
        // Unsubscribing and stopping the limiter keeps a late timeout from triggering an auto pick
        // after a choice.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
        // HideDelay plus 0.5 seconds leaves time for the card animations, and both waits are
        // cancelled if this object is destroyed.
        await UniTask.WaitForSeconds(UISelectable.HideDelay, cancellationToken: destroyCancellationToken);
        await UniTask.WaitForSeconds(0.5f, cancellationToken: destroyCancellationToken);

        if (NetworkServer.active)
            NetworkSingleton<SharedUIHelper>.Instance.Hide();
        // SetUpdate(true) makes the fade run even when time scale is zero.
        await canvasGroup.DOFade(0f, 0.25f).SetUpdate(true);
        
        canvas.gameObject.SetActive(false);
        ResetUI();
        // Releases this canvas's place in the shared UI queue taken in RpcShowUI.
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
        badgePanel.anchoredPosition = new Vector2(0, 0);
        badgePanel.localScale = Vector3.one;
        fadeUI.SetActive(false);
        canvasGroup.alpha = 0;
        foreach (var badgeUI in badgeUIList)
            badgeUI.Reset();
    }

    public override bool Weaved() => true;
}
