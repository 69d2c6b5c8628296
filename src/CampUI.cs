/*
 * Runs the camp upgrade screen that all players share. Awake waits for every player, binds each
 * non-king player's trait holder to a group, and queues this screen whenever a collection session
 * ends with all items collected. ShowUIAsync plays the go sequence, raises the camp sprites above
 * the fade and shows the groups that can evolve. A trait selection leads to Hide, and a time-out
 * leads to a random pick. RestoreScene undoes the scene changes and releases the queued slot.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using ItemDetector;
using KBCore.Refs;
using Mirror;
using R3;
using Traits;
using Unity.Cinemachine;
using Unity.Mathematics;
using UnityEngine;
using ZLinq;

public class CampUI : MonoBehaviour, ISharedUI
{
    [SerializeField] private UpgradeCamp upgradeCamp;
    [SerializeField] private Canvas canvas;
    [SerializeField] private UpgradeTraitGroup[] upgradeTraitGroups;
    [SerializeField] private GameObject uiFade;
    [SerializeField] private OreCollector collector;
    [SerializeField] private Unity.Cinemachine.CinemachineCamera cinemachineCamera;
    [SerializeField] private UpgradeCampSprites sprites;

    public string GoText { get => goText; }
    [SerializeField] string goText = "Go!";
    private int _cameraSortingLayer;
    private int _defaultSortingLayer;

    private readonly List<UpgradeTraitGroup> _selectedGroups = new();

    private async void Awake()
    {
        try
        {
            _cameraSortingLayer = SortingLayer.NameToID("CameraSortingLayer");
            _defaultSortingLayer = SortingLayer.NameToID("Default");

            await PlayerManager.WaitForLocalPlayerAsync(destroyCancellationToken);
            await PlayerManager.WaitForAllPlayersAsync(destroyCancellationToken);

            _selectedGroups.Clear();

            // The king gets no group.
            foreach (var player in PlayerManager.Players.Select(playerObjectController => playerObjectController.Player).Where(player => !player.IsKing))
            {
                // Group slots start at zero while PlayerId starts at one, so player 2 drives
                // upgradeTraitGroups[1].
                upgradeTraitGroups[player.PlayerObjectController.PlayerId - 1].Initialize(player.TraitHolder);
            }

            uiFade.SetActive(false);

            // Only sessions that collected every item open this screen, and the session id goes
            // into the shared UI queue with the canvas.
            collector.SessionEndedObservable.Where(x => x.IsCollectedAllItems)
                .Subscribe(this, (x, state) => { state.EnqueueUI(state.canvas.gameObject, x.Id); });

            upgradeCamp.TraitSelected.Subscribe(this, (_, state) =>
            {
                state.Hide().Forget();
            });
        }
        catch (OperationCanceledException)
        {
        }
    }

    public async UniTask ShowUIAsync()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.FindLoyalAllie,
            AudioType = AudioType.UISFX,
            Volume = 2f,
            Pitch = 1f,
            Loop = false
        });
        await MonoSingleton<UpgradeGo>.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(PlayerManager.Daddy.PlayerObjectController.Username));
        // Sorting order 1501 on the camera sorting layer, plus the UI layer, put the camp sprites
        // in front of the fade turned on below, and RestoreScene sets them back.
        sprites.SetSortingOrder(1501);
        sprites.SetSortingLayer(_cameraSortingLayer);
        sprites.SetLayer(LayerMask.NameToLayer("UI"));
        uiFade.SetActive(true);

        var available = false;
        _selectedGroups.Clear();
        foreach (var upgradeTraitGroup in upgradeTraitGroups)
        {
            upgradeTraitGroup.UpdateUI();
            if (!upgradeTraitGroup.HasEvolvableTraits) continue;
            available = true;
            _selectedGroups.Add(upgradeTraitGroup);
        }

        // When no group can evolve, the screen closes at once, which still dequeues its slot.
        if (!available)
        {
            RestoreScene();
            return;
        }
        
        cinemachineCamera.gameObject.SetActive(true);
        // The camera backs off for groups with more than three entries: a max Count of 5 gives an
        // extra 2, so y is 126 + 50 = 176 and the orthographic size is 2 + 1 = 3. Max never sees
        // an empty array here, because reaching this line needs an evolvable group.
        var maxCount = upgradeTraitGroups.Max(x => x.Count);
        cinemachineCamera.transform.localPosition = new Vector3(0, 126 + Mathf.Max(maxCount - 3, 0) * 25, -100);
        cinemachineCamera.Lens.OrthographicSize = 2f + Mathf.Max(maxCount - 3, 0) * 0.5f;

        foreach (var group in upgradeTraitGroups)
        {
            group.Show().Forget();
        }

        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut += TimeOut;
        if (NetworkServer.active)
        {
            // Only the server starts the shared 20 second limit, shown for PlayerManager.Daddy.
            NetworkSingleton<SharedUIHelper>.Instance.Show(PlayerManager.Daddy, 20f, SharedEdgeUIType.KingIsSelecting);
        }
    }

    private async UniTask AutoSelect()
    {
        // Unhooking first stops a repeated time-out from starting a second pick. The list is not
        // empty, since ShowUIAsync hooks TimeOut only after adding a group.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        _selectedGroups.ForEach(x => x.SetInteractable(false));
        // The wait ignores time scale, and only the server then makes the random pick.
        await UniTask.WaitForSeconds(0.9f, true);
        if (NetworkServer.active)
        {
            _selectedGroups.RandomPick().SelectRandomElement();
        }
    }

    private void TimeOut()
    {
        AutoSelect().Forget();
    }

    public async UniTask Hide()
    {
        foreach (var group in upgradeTraitGroups)
        {
            group.SetInteractable(false);
        }

        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
        // Both waits ignore time scale: first the selectable hide delay, then another half second,
        // before the server closes the shared limiter UI.
        await UniTask.WaitForSeconds(UISelectable.HideDelay, true);
        await UniTask.WaitForSeconds(0.5f, true);
        if (NetworkServer.active)
        {
            NetworkSingleton<SharedUIHelper>.Instance.Hide();
        }

        RestoreScene();
    }

    private void RestoreScene()
    {
        cinemachineCamera.gameObject.SetActive(false);
        sprites.SetSortingOrder(0);
        sprites.SetSortingLayer(_defaultSortingLayer);
        sprites.SetLayer(LayerMask.NameToLayer("Default"));
        uiFade.SetActive(false);
        this.DequeueUI();
    }
}
