/*
 * Runs the upgrade-choice panel for a networked match. The server draws badges, decides by a
 * configured chance whether a third slot appears, and sends the chosen ids with one Ulid to every
 * client through RpcUpgradeStarted. Each client stores the choices and queues its canvas.
 * ShowUIAsync animates the panel in and subscribes to each slot's submit command. A submit or a
 * timer timeout goes through OnUpgradeSelected, which applies the badge and, on the server, sends
 * RpcSelected so clients close the panel. HideAsync then plays the camp upgrade sequence, restores
 * the camera and the Upgrader position, and dequeues the UI.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DG.Tweening.Plugins.Options;
using Mirror;
using R3;
using static Steam.Achievements;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;
using Utils;
using ZLinq;

/// <summary>
/// Represents the user interface for upgrade selection during gameplay.
/// </summary>
/// <remarks>The class manages the display and interaction of selectable upgrades, showing the third option
/// only when it is enabled, except during the tutorial. The UI state is reset when the object awakes.</remarks>
[SingletonLifeTime(LifeTime.Scene)]
public class UpgradeUI : NetworkSingleton<UpgradeUI>, ISharedUI
{
    /// <summary>
    /// Root of the panel. Awake and HideAsync switch it off, ShowUIAsync switches it on, and its
    /// GameObject is the entry handed to EnqueueUI.
    /// </summary>
    [SerializeField]
    private Canvas canvas;

    /// <summary>
    /// UI根節點 CanvasGroup。
    /// 用來統一控制整個升級面板的顯示狀態與互動能力。
    /// 例如：alpha=0 隱藏、interactable=false 禁止互動。
    /// </summary>
    [SerializeField]
    private CanvasGroup canvasGroup;

    /// <summary>
    /// 升級面板專用的 CinemachineCamera。
    /// 此 UI 顯示時啟用，隱藏時關閉並還原鏡頭大小。
    /// </summary>
    [SerializeField]
    private Unity.Cinemachine.CinemachineCamera cinemachineCamera;

    /// <summary>
    /// ShowUIAsync passes this through LanguageManager.Text and formats the result with the
    /// username of PlayerManager.Daddy for the Go animation.
    /// </summary>
    [SerializeField]
    private string _goText = "Go!";

    public string GoText => _goText;

    [Header("Elements")]
    /// <summary>
    /// 表示可供玩家選擇的升級選項 UI 區塊所在的 RectTransform。
    /// 該區塊包含所有可選取的強化項目。
    /// </summary>
    [SerializeField]
    private RectTransform selectableGroup;
    /// <summary>
    /// The array length sets how many badges are requested. The last slot is the optional third
    /// choice, and a slot's index is the index reported on selection.
    /// </summary>
    [SerializeField]
    private UpgradeElementUI[] selectables;

    /// <summary>
    /// Raised inside HideAsync after the fade-out and a 0.2 second wait, before the canvas is
    /// deactivated.
    /// </summary>
    public event System.Action OnUpgradeEnded;

    /// <summary>
    /// Its OnHide event is wired to Hide, so a hide request from the managed UI runs HideAsync.
    /// </summary>
    private ManagedUIWithCallback _managedUI;
    /// <summary>
    /// Set on every client by RpcUpgradeStarted and read by ShowUIAsync. It stays null until the
    /// first RPC arrives.
    /// </summary>
    private Data.Badges.Badge[] _currentChoices;
    /// <summary>
    /// Holds the slot submit subscriptions. ShowUIAsync replaces it, and both OnUpgradeSelected and
    /// RpcSelected dispose it, so a slot cannot submit twice.
    /// </summary>
    private DisposableBag _disposables = new DisposableBag(3);
    /// <summary>
    /// Copied from the RPC and consulted by ShowUIAsync to decide whether the last slot is opened
    /// outside the Tutorial scene.
    /// </summary>
    private bool _isThirdOptionEnabled;

    /// <summary>
    /// Starts hidden, with alpha 0 and no interaction, before the managed UI is built and
    /// subscribed.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        canvas.gameObject.SetActive(false);
        ResetUI();
        _managedUI = new ManagedUIWithCallback(transform);
        _managedUI.OnHide += Hide;
    }

    /// <summary>
    /// 隨機挑選升級選項並同步資料到全體 Client。
    /// 
    /// 主要流程：
    /// 1. 透過 BadgeHolder 隨機取得選項，並過濾 UpgradeId 為空的選項；
    ///    若沒有任何有效選項則中止，不送出 RPC。
    /// 2. 依 BadgeThirdOption 配置與 AdaptationManager 狀態計算「第三選項」機率；
    ///    Tutorial 場景或選項數量不足時停用第三選項。
    /// 3. 啟用第三選項時，以等級較高且不與前2個選項重複的徽章取代第3個選項；
    ///    若找不到候選者，則停用第三選項並只保留前2個選項。
    /// 4. 透過 RpcUpgradeStarted 送出選項 ID、是否啟用第三選項與新的 Ulid。
    /// </summary>
    public void OnUpgradeStarted()
    {
        // 從池中選出與選項格數相同數量的徽章
        BadgeInfo[] badges = BadgeHolder.Instance.GetRandomBadges(selectables.Length);

        // 清理可能存在的 Empty badge entries
        badges = badges.Where(x => !string.IsNullOrEmpty(x.UpgradeId)).ToArray();
        // With nothing valid to offer, no RPC is sent, so no client opens the panel.
        if (badges.Length == 0)
        {
            UnityEngine.Debug.LogError("UpgradeUI.OnUpgradeStarted: no valid upgrades returned from BadgeHolder. Aborting.");
            return; // 不送 RPC，後續邏輯也不執行
        }

        // 先決策 thridOption 機率後，再決定UI多少格sellectable
        float thridOptionPercent = GetThridOptionPercent();
        // Random.value lies in 0..1. With a configured percent of 0.25, the third slot is enabled
        // on roughly a quarter of draws, and a percent of 0 never enables it.
        float randomValue = UnityEngine.Random.value;
        bool isThirdOptionEnabled = thridOptionPercent > randomValue;

        // Tutorial 禁用第3選項
        if (UnityEngine.SceneManagement.SceneManager.GetActiveScene().name == "Tutorial")
        {
            isThirdOptionEnabled = false;
        }

        // Fewer badges than slots, for example 2 badges for 3 slots, rules out the third option,
        // and the shorter list is sent as it is.
        if (badges.Length < selectables.Length)
        {
            isThirdOptionEnabled = false;
        }

        //判斷是否要彈性UI賦予第3選項
        if (isThirdOptionEnabled && badges.Length >= 3)
        {
            int TargetLevel;
            // 確保第3個選項不會與前2個選項 ID 相同
            HashSet<string> existingIds = new HashSet<string> { badges[0].UpgradeId, badges[1].UpgradeId };

            // If any drawn badge has level -1, the replacement must also have level -1.
            if (badges.Any(x => x.UpgradeData.Level == -1))
            {
                TargetLevel = -1;
            }
            else
            {
                int maxChoiceLevel = badges
                            .Max(x => x.UpgradeData.Level);
                // The replacement is one level above the highest drawn badge, capped at 4. Levels
                // 1, 2 and 3 give a target of 4, levels 1 and 2 give 3, and a highest level of 5
                // gives 4.
                TargetLevel = maxChoiceLevel >= 4 ? 4 : maxChoiceLevel + 1;
            }

            // Candidates come from BadgeHolder.GetNextBadges and must differ from the first two
            // ids and match the target level exactly.
            List<BadgeInfo> candidates = BadgeHolder.Instance.GetNextBadges()
                .Where(b => !existingIds.Contains(b.UpgradeId)) // 過濾唯一性
                .Where(b => b.UpgradeData.Level == TargetLevel)     // 過濾等級 (假設選項等級為等級+1)
                .ToList();

            BadgeInfo? selectedBadge = null;
            // 若有候選者，隨機挑選一個
            if (candidates.Count > 0)
            {
                selectedBadge = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            }

            if (selectedBadge.HasValue)
            {
                // The higher-level pick overwrites the third randomly drawn badge.
                badges[2] = selectedBadge.Value;
            }
            else
            {
                isThirdOptionEnabled = false; // 顯示兩個選項吧(3格變2格)
                // With no candidate, the list is cut to two so that clients receive only two ids.
                badges = badges.Take(2).ToArray();
            }
        }

        // 廣播結果到所有 Client
        RpcUpgradeStarted(badges.Select(x => x.UpgradeData.Id).ToArray(), isThirdOptionEnabled, Ulid.NewUlid());
    }

    /// <summary>
    /// Looks up the BadgeThirdOption row keyed by the internal level as text, for example level 3
    /// looks up "3". The row's treat percent 1 or 2 is used only while AdaptationManager is active
    /// at Level1 or Level2. Any other state, including inactive adaptation, uses
    /// ThirdOptionPercent.
    /// </summary>
    public float GetThridOptionPercent()
    {
        int internalLevel = BadgeHolder.Instance.InternalLevel;
        var config = CyvaVan.Data.Database.Search<Data.Badges.BadgeThirdOption>(internalLevel.ToString());

        float thridOptionPercent;

        switch (AdaptationManager.CurrentLevel)
        {
            case AdaptationLevel.Level1 when AdaptationManager.IsActive:
                thridOptionPercent = config.TreatThirdOptionPercent1;
                break;

            case AdaptationLevel.Level2 when AdaptationManager.IsActive:
                thridOptionPercent = config.TreatThirdOptionPercent2;
                break;

            default:
                thridOptionPercent = config.ThirdOptionPercent;
                break;
        }

        return thridOptionPercent;
    }

    /// <summary>
    /// Server 廣播升級開始事件到所有 Client。
    /// </summary>
    [ClientRpc]
    private void RpcUpgradeStarted(string[] choices, bool isThirdOptionEnabled, Ulid ulid)
    {
        // 過濾掉 null 或 Empty 的選項 ID
        _currentChoices = choices
            .Where(id => !string.IsNullOrEmpty(id))
            .Select(CyvaVan.Data.Database.Search<Data.Badges.Badge>)
            .ToArray();

        // Stored for ShowUIAsync, which runs later when the queue reaches this entry.
        _isThirdOptionEnabled = isThirdOptionEnabled;

        // The server generated the Ulid once, so every client queues this panel under the same id.
        this.EnqueueUI(canvas.gameObject, ulid);
    }

    /// <summary>
    /// Only the CanvasGroup is reset here. Slot activation and the camera are handled in
    /// ShowUIAsync and HideAsync.
    /// </summary>
    private void ResetUI()
    {
        canvasGroup.alpha = 0;
        canvasGroup.interactable = false;
    }

    /// <summary>
    /// HideAsync is started without awaiting it, because the OnHide handler is synchronous.
    /// </summary>
    private void Hide()
    {
        HideAsync().Forget();
    }

    /// <summary>
    /// Client 端顯示升級選項 UI。
    /// </summary>
    public async UniTask ShowUIAsync()
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.BaseUpgrade,
            AudioType = AudioType.UISFX,
            Volume = 2f,
            Pitch = 1.0f,
            Loop = false
        });

        // The panel is not shown until the Go animation has finished.
        await UpgradeGo.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(PlayerManager.Daddy.PlayerObjectController.Username));

        ResetUI();
        canvas.gameObject.SetActive(true);

        // 確保同時間 SceneUI 啟用時，只有升級 UI 是啟用的開啟 攝影機 的
        cinemachineCamera.gameObject.SetActive(true);

        // Passing true makes UniTask waits ignore timeScale, matching the SetUpdate(true) tweens,
        // so the sequence runs even while scaled time is stopped.
        await UniTask.Delay(800, true);

        canvasGroup.DOFade(1, 0.25f).SetUpdate(true);
        // The selectable group grows from half size to full size while the canvas fades in over
        // the same 0.25 seconds.
        selectableGroup.DOScale(Vector3.one, 0.25f).From(Vector3.one * 0.5f).SetUpdate(true);

        // A fresh bag is needed because the previous one was disposed at the last selection.
        _disposables = new DisposableBag(3);

        for (int i = 0; i < selectables.Length; i++)
        {
            // 最後一個 Selectable，
            // 非 Tutorial 且未啟用第3選項時跳過開啟
            if (i == selectables.Length - 1
                && SceneManager.GetActiveScene().name != "Tutorial"
                && !_isThirdOptionEnabled)
            {
                // Outside the Tutorial scene, the last slot stays closed unless the third option
                // was enabled. In the Tutorial scene it opens whenever a choice exists for it.
                continue;
            }
            UpgradeElementUI badgeSelectable = selectables[i];

            // 最後一個 Selectable，
            // 非 Tutorial 的第3選項延遲顯示
            if (i == selectables.Length - 1
                && SceneManager.GetActiveScene().name != "Tutorial")
            {
                // Outside the Tutorial scene, the third slot appears 300 ms after the others.
                await UniTask.Delay(300, true);
            }

            // Slots beyond the received choices stay inactive. For example, with two ids the third
            // slot is skipped.
            if (i >= _currentChoices.Length)
            {
                continue;
            }

            selectables[i].gameObject.SetActive(true);
            // Not awaited, so the slots animate in overlapping, staggered by the 10 ms wait below.
            badgeSelectable.ShowUIAsync(i, _currentChoices[i]);

            _disposables.Add(badgeSelectable.OnSubmitCommand.Subscribe(OnUpgradeSelected));

            // 每個 ShowUI 直接等待時間
            await UniTask.Delay(10, true);
        }

        // 等待所有徽章 UI 生成並顯示完成，然後啟用輸入，避免誤選
        await UniTask.Delay(90, true);

        // Only the server reports the offered badges, so each offer is counted once.
        if (NetworkServer.active)
        {
            // 上報遊戲內出現的徽章
            StatisticCollector.Collect("badgeOffered",
                new AStatistics.StatisticsData.Value<AStatistics.StatisticsData.KeyValue<string, string>[]>(
                    _currentChoices
                        .Select(b => new AStatistics.StatisticsData.KeyValue<string, string>(b.Id, b.NameId))
                        .ToArray()));
        }

        canvasGroup.interactable = true;

        foreach (var selectable in selectables)
        {
            // Only the server's slots accept input. Other clients see the choices but cannot pick
            // one.
            selectable.SetInteractable(NetworkServer.active);
        }

        NetworkSingleton<SharedUIHelper>.Instance.Show(PlayerManager.Daddy, 20, SharedEdgeUIType.KingIsSelecting);

        // Removed again in RpcSelected, so a timeout after a choice does not auto-select.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut += TimeOut;
    }

    /// <summary>
    /// Chooses a random open slot when the selection timer runs out. The drawn index falls within
    /// the count of active slots and is applied directly to selectables. This works because
    /// ShowUIAsync opens slots in order and leaves closed only those after the last choice, or the
    /// last slot itself.
    /// </summary>
    private async UniTask AutoSelect()
    {
        // 1. 禁用所有互動，防止 Grave/Timer 同時呼叫導致 Double Processing
        foreach (var selectable in selectables)
        {
            selectable.SetInteractable(false);
        }

        // 2. Animation Padding (配合 Go Fade Out 時間)
        await UniTask.WaitForSeconds(0.9f, true);

        // 3. 計算可選數量 (使用 Linq 避免繁瑣的 Null 檢查)
        int availableCount = selectables.Where(selectable => selectable != null && selectable.gameObject.activeSelf)
                                        .Count();

        // If no slot is open, nothing is selected and the panel stays as it is.
        if (availableCount <= 0)
        {
            UnityEngine.Debug.LogError("No choices available for auto-select.");
            return;
        }

        // 4. 隨機選擇
        int index = UnityEngine.Random.Range(0, availableCount);
        // The badge is read back from the slot's own badgeUI rather than from _currentChoices.
        Badge badge = selectables[index].badgeUI.Badge;

        if (badge == null)
        {
            UnityEngine.Debug.LogError($"Badge data not found for index {index}. Cannot auto-select.");
            return;
        }
        // WaitForPack, which runs from OnUpgradeSelected, applies the badge.

        // 6. 後續處理
        OnUpgradeSelected((index, selectables[index]));
    }

    /// <summary>
    /// Waits HideDelay, stops the shared timer on the server, then decides whether this level
    /// triggers the camp upgrade sequence.
    /// </summary>
    private async UniTask HideAsync()
    {
        await UniTask.WaitForSeconds(UISelectable.HideDelay, true, cancellationToken: destroyCancellationToken);

        // 確保在 Server 上停止倒數，避免計時器繼續執行
        if (NetworkServer.active)
        {
            NetworkSingleton<SharedUIHelper>.Instance.Hide();
        }

        int internalLevel = NetworkSingleton<BadgeHolder>.Instance.InternalLevel;
        // An upgrade happens when the internal level is a multiple of LevelUpInterval, or equals
        // MaxLevel. With an interval of 5, levels 5 and 10 upgrade and level 7 does not.
        bool isUpgrade = internalLevel % NetworkSingleton<BadgeHolder>.Instance.LevelUpInterval == 0;
        if (internalLevel == NetworkSingleton<BadgeHolder>.Instance.MaxLevel)
        {
            isUpgrade = true;
        }

        // 隱藏前準備好鏡頭原始數值
        float originalSize = cinemachineCamera.Lens.OrthographicSize;

        // 防止Upgrader 建築被升級動畫洗掉 ，所以記住原始數值
        Vector3 originRenderTransformPosition = Upgrader.Instance.RenderTransform.position;

        // Cancelling this token at the end stops any tweens from the sequence that are still
        // running, such as the 1.8 second shake.
        CancellationTokenSource cts = new CancellationTokenSource();
        if (isUpgrade)
        {
            // Zooms the lens to size 1.3 over 2.4 seconds. The tween is not awaited, so the
            // fade-out and waits run alongside it.
            DOTween.To(() => cinemachineCamera.Lens.OrthographicSize, x => cinemachineCamera.Lens.OrthographicSize = x, 1.3f, 2.4f).SetUpdate(true).SetEase(Ease.InOutCubic).WithCancellation(cts.Token);
        }

        // The fade is shorter during an upgrade, 0.1 seconds instead of 0.25.
        await canvasGroup.DOFade(0, isUpgrade ? 0.1f : 0.25f).SetUpdate(true).ToUniTask(cancellationToken: destroyCancellationToken);

        await UniTask.WaitForSeconds(0.2f, true, cancellationToken: destroyCancellationToken);

        OnUpgradeEnded?.Invoke();
        ResetUI();
        canvas.gameObject.SetActive(false);

        if (isUpgrade)
        {
            await UniTask.WaitForSeconds(0.9f, true, cancellationToken: destroyCancellationToken);

            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.TentUpgrade,
                AudioType = AudioType.UISFX,
                MinDistance = 0.1f,
                MaxDistance = 100f,
                Volume = 1.0f,
                Pitch = 1.0f,
                Loop = false
            });

            // Shakes the Upgrader render transform for 1.8 seconds with strength 0.05 and vibrato
            // 100.
            Upgrader.Instance.RenderTransform.DOShakePosition(1.8f, 0.5f / 10, 100).SetUpdate(true).WithCancellation(cts.Token);

            // 升級替換
            await UniTask.WaitForSeconds(0.8f, true, cancellationToken: destroyCancellationToken);

            // Removes the current Upgrader effect before the new camp objects are set or the final
            // fade begins.
            Upgrader.Instance.DespawnEffect();

            // Below MaxLevel, the camp is replaced and bounces to 1.1 scale and back over 0.3
            // seconds, ending at scale one.
            if (internalLevel < NetworkSingleton<BadgeHolder>.Instance.MaxLevel)
            {
                Upgrader.Instance.SetCampObjects();

                // 兩次縮放動作後，結束時，必須保證回到原始的比例
                DOTween.To(() => cinemachineCamera.Lens.OrthographicSize, x => cinemachineCamera.Lens.OrthographicSize = x, 2f, 0.3f).SetUpdate(true).SetEase(Ease.OutCubic);
                Upgrader.Instance.RenderTransform.DOScale(Vector3.one * 1.1f, 0.15f).SetUpdate(true).SetEase(Ease.OutCubic).WithCancellation(cts.Token);
                await UniTask.WaitForSeconds(0.15f, true, cancellationToken: destroyCancellationToken);
                Upgrader.Instance.RenderTransform.DOScale(Vector3.one, 0.15f).SetUpdate(true).SetEase(Ease.InCubic).WithCancellation(cts.Token);
            }
            else
            {
                // At MaxLevel, the Upgrader fades out and rises 10 units, and the spaceship
                // achievement is unlocked.
                Upgrader.Instance.FadeOut(cts.Token).Forget();
                ACH_Spaceship.Unlock();

                // 升起
                Upgrader.Instance.RenderTransform.DOMoveY(originRenderTransformPosition.y + 10, 1.1f).SetUpdate(true).SetEase(Ease.InQuad).WithCancellation(cts.Token);

                await DOTween.To(() => cinemachineCamera.Lens.OrthographicSize, x => cinemachineCamera.Lens.OrthographicSize = x, 2f, 0.3f).SetUpdate(true).SetEase(Ease.OutCubic).ToUniTask(cancellationToken: destroyCancellationToken);
                // Tweening from 2 to 2 keeps the lens size constant, so this awaits a 0.7 second
                // hold.
                await DOTween.To(() => cinemachineCamera.Lens.OrthographicSize, x => cinemachineCamera.Lens.OrthographicSize = x, 2f, 0.7f).From(2f).SetUpdate(true).SetEase(Ease.Linear).ToUniTask(cancellationToken: destroyCancellationToken);

            }

            // Disposed straight after cancelling, because the token is not used past this point.
            cts.Cancel();
            cts.Dispose();

            await UniTask.WaitForSeconds(1f, true, cancellationToken: destroyCancellationToken);
        }

        // The lens size captured before the zoom is restored after the camera is switched off,
        // undoing both zoom tweens.
        cinemachineCamera.gameObject.SetActive(false);
        cinemachineCamera.Lens.OrthographicSize = originalSize;

        // Puts back the position saved before the shake and rise, so later scenes see the Upgrader
        // where it was.
        if (Upgrader.Instance != null)
        {
            Upgrader.Instance.RenderTransform.position = originRenderTransformPosition;
        }

        // Every slot is deactivated, so the next ShowUIAsync reopens only the slots it needs.
        foreach (var selectable in selectables)
        {
            selectable.gameObject.SetActive(false);
        }

        // Frees the UI queue for the next entry only after the whole sequence has completed.
        this.DequeueUI();
    }

    private void TimeOut()
    {
        AutoSelect().Forget();
    }

    /// <summary>
    /// Runs on every client once the server has a selection. It stops the timer and plays the
    /// closing sequence for the chosen index.
    /// </summary>
    [ClientRpc]
    private void RpcSelected(int index)
    {
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();

        DelayedClose().Forget();

        async UniTaskVoid DelayedClose()
        {
            // 隱藏其餘已顯示的選項
            for (int i = 0; i < selectables.Length; i++)
            {
                if (i == index)
                    continue;

                UpgradeElementUI element = selectables[i];
                if (!element.gameObject.activeSelf)
                    continue;

                // Started without awaiting, so all unchosen slots hide together.
                element.HideAsync();
            }

            selectables[index].OnSelectedAsync().Forget();
            // Gives the selection animation 500 ms before the panel hides.
            await UniTask.Delay(500, cancellationToken: destroyCancellationToken);
            HideAsync().Forget();
        }

        // DelayedClose runs synchronously up to its first await, so the hides start before the
        // subscriptions are disposed here.
        _disposables.Dispose();
    }

    private void OnUpgradeSelected((int, UpgradeElementUI) data)
    {
        foreach (UpgradeElementUI selectable in selectables)
        {
            selectable.SetInteractable(false);
        }
        // Disposing here stops further submits before the RPC round trip completes.
        _disposables.Dispose();

        // Applies the badge, while the code below reports the selection and broadcasts it.
        WaitForPack(data).Forget();

        // 統計升級選項的徽章
        if (NetworkServer.active)
        {
            Badge badge = data.Item2.badgeUI.Badge;
            if (badge != null)
            {
                StatisticCollector.Collect("badgeSelected",
                    new AStatistics.StatisticsData.KeyValue<string, string, int>(
                        badge.Data.Id,
                        badge.Data.NameId,
                        data.Item1));
            }
        }

        // Only the server broadcasts the choice, so every client closes the panel for the same
        // index.
        if (NetworkServer.active)
        {
            RpcSelected(data.Item1);
        }
    }

    /// <summary>
    /// Applies the chosen slot's badge by its Data.Id through BadgeHolder.ServerApplyBadge. A slot
    /// with no badge logs an error and applies nothing.
    /// </summary>
    private async UniTask WaitForPack((int, UpgradeElementUI) data)
    {
        Badge badge = data.Item2.badgeUI.Badge;

        if (badge == null)
        {
            UnityEngine.Debug.LogError($"Badge data not found for index {data.Item1}. Cannot apply badge.");
            return;
        }

        NetworkSingleton<BadgeHolder>.Instance.ServerApplyBadge(badge.Data.Id);
    }
}
