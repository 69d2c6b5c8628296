/*
 * Runs the shared camp upgrade choice. When the camp reports a trait to upgrade, it stores the
 * target holder, the trait being replaced and the offered options, queues its canvas as shared UI
 * and, on the server, records the offer. Showing fills each card with an option and enables input
 * only for the targeted player. A submit, a timeout pick or an AI pick sends an index to the
 * server command. The command validates the index, swaps in a permanent copy of the chosen trait
 * and tells every client to animate the pick. Each client then fades out, dequeues the UI and
 * signals the camp that the upgrade is finished.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using TraitData = Data.Traits.Trait;
using DG.Tweening;
using Mirror;
using R3;
using Traits;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.UI;

public class CampSelectionUI : NetworkBehaviour, ISharedUI
{
    [SerializeField] private UpgradeCamp upgradeCamp;
    [SerializeField] private CampUpgradeTraitUI[] campUpgradeTraitUIs;
    [SerializeField] private CinemachineCamera cinemachineCamera;
    [SerializeField] private Canvas canvas;
    [SerializeField] private CanvasGroup canvasGroup;
    [SerializeField] private string _goText = "Go!";

    private TraitHolder _target;
    private Trait _from;
    private TraitData[] _options;

    public string GoText => _goText;

    private void Awake()
    {
        // The tuple carries the holder, the trait to replace and the options; the options stay set
        // until the server accepts a selection.
        upgradeCamp.TraitSelected.Subscribe(this, (x, state) =>
        {
            state._target = x.Item1;
            state._from = x.Item2;
            state._options = x.Item3;

            state.EnqueueUI(state.canvas.gameObject, x.Item2.Ulid);

            if(NetworkServer.active)
            {
                var data = x.Item3.Select(y => new { selectionTraitId = y.Id}).ToArray();
                StatisticCollector.Collect("campUpgradeOffered", new 
                {
                    playerId = x.Item1.Player.PlayerObjectController.PlayerId,
                    originId = x.Item2.Data.Id,
                    generatedTraits = data
                });
            }
        });

        for (int i = 0; i < campUpgradeTraitUIs.Length; i++)
        {
            // Copies the loop variable so each handler sends its own card index rather than the
            // final value of i.
            int index = i;
            campUpgradeTraitUIs[i].uiSelectable.OnSubmitEvent = () =>
            {
                CmdTraitSelected(index);
                foreach (var item in campUpgradeTraitUIs)
                {
                    // Locks every card after one submit so this client cannot send a second pick.
                    item.uiSelectable.SetInteractable(false);
                }
            };
        }

        canvas.gameObject.SetActive(false);
        canvasGroup.alpha = 0;
    }

    /// <summary>
    /// Any client may call this; the sender check below limits whose pick counts.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdTraitSelected(int index, NetworkConnectionToClient sender = null)
    {
        // Rejects the call when no options are pending, which covers a pick that was already made,
        // or when the index is outside either the options or the card array.
        if (_options == null || index < 0 || index >= _options.Length || index >= campUpgradeTraitUIs.Length)
        {
            return;
        }

        // Only the host's local connection or the targeted player's connection may choose.
        if (sender != NetworkServer.localConnection && sender != _target.Player.PlayerObjectController.connectionToClient)
        {
            return;
        }

        var trait = _options[index];
        // Cleared before the swap, so a duplicate or late command, such as a timeout pick after a
        // manual one, fails the null check.
        _options = null;
        var perm = TraitManager.CreateTrait(trait);
        perm.TraitType = TraitType.Permanent;
        _target.ReplaceTrait(_from, perm);

        StatisticCollector.Collect("campUpgradeSelected", new
        {
            playerId = _target.Player.PlayerObjectController.PlayerId,
            originId = _from.Data.Id,
            selectionTraitId = trait.Id,
            selectionId = index

        });
        // Sent after the swap so every client plays the pick animation and runs its own hide
        // sequence.
        RpcCardSelected(index);
    }

    [ClientRpc]
    private void RpcCardSelected(int index)
    {
        // The chosen card plays its selected animation while the others hide.
        campUpgradeTraitUIs[index].OnSelectedAsync().Forget();

        for (int i = 0; i < campUpgradeTraitUIs.Length; i++)
        {
            if (i == index) continue;
            campUpgradeTraitUIs[i].HideAsync().Forget();
        }

        HideAsync().Forget();
    }

    private async UniTask HideAsync()
    {
        // Stops the shared timer first so a timeout cannot start an automatic pick during the
        // hide.
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.Stop();
        // Waits use unscaled time, as does the fade below, so a zero time scale does not stall the
        // sequence.
        await UniTask.WaitForSeconds(UISelectable.HideDelay, true);
        await UniTask.WaitForSeconds(0.2f, true);

        if (NetworkServer.active)
        {
            // Only the server hides the shared helper; every client still runs the local teardown
            // below.
            NetworkSingleton<SharedUIHelper>.Instance.Hide();
        }

        cinemachineCamera.gameObject.SetActive(false);
        await canvasGroup.DOFade(0, 0.25f).SetUpdate(true);
        await UniTask.WaitForSeconds(0.25f, true);
        if (NetworkServer.active)
        {
            // The ore text is shown unless a BadgeHolder exists with CheapCamp applied.
            if(!NetworkSingleton<BadgeHolder>.IsExist || !NetworkSingleton<BadgeHolder>.Instance.IsApplied<CheapCamp>())
            {
                var value = NetworkSingleton<Floor.Underworld>.IsExist && NetworkSingleton<Floor.Underworld>.Instance.IsUnderworld.CurrentValue ? 3 : 3;
                DisplayTextUtility.GetPreset(TextType.Ore).GetBuilder()
                .SetText($"<sprite name=\"IncreaseOre\">{value}<sprite name=\"Ore\">")
                .SetPosition(transform.position)
                .SetFontSize(40)
                .RpcPresetBuild();
            }
        }

        canvas.gameObject.SetActive(false);
        // Frees the shared UI slot before notifying the camp that the upgrade is complete.
        this.DequeueUI();
        upgradeCamp.TraitUpgraded.Execute(Unit.Default);
    }

    public async UniTask ShowUIAsync()
    {
        canvas.gameObject.SetActive(true);
        canvasGroup.alpha = 1;
        cinemachineCamera.gameObject.SetActive(true);

        // Passes 20 as the limit, and the limiter's timeout is routed to TimeOut.
        NetworkSingleton<SharedUIHelper>.Instance.Show(_target.Player, 20f, SharedEdgeUIType.UseNameUI);
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut += TimeOut;

        MonoSingleton<SoundManager>.Instance.PlaySound(new() {SoundEnum = SoundEnum.Evolution, AudioType = AudioType.UISFX, Volume = 2, Pitch = 1, Loop = false});
        await MonoSingleton<UpgradeGo>.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(_target.Player.PlayerObjectController.Username));

        for (int i = 0; i < campUpgradeTraitUIs.Length; i++)
        {
            var item = campUpgradeTraitUIs[i];
            // Only the targeted player's own client gets interactive, pulsing cards; other clients
            // only watch.
            bool isSelf = LocalPlayer.Player == _target.Player;
            if(item.traitUI is TraitCardUI tui)
            {
                tui.ShouldPulse = isSelf;
            }
            // Card i shows option i, so the options must have at least as many entries as there
            // are cards.
            item.traitUI.Data.Value = _options[i];
            item.uiSelectable.SetInteractable(isSelf);
            item.OnShowAsync().Forget();
        }

        if(!NetworkServer.active) return;

        // For an AI target the server picks after 2 seconds; the integer Random.Range excludes its
        // maximum, so with 3 cards the index is 0, 1 or 2.
        if(_target.Player.PlayerController.PlayerType == PlayerType.AI)
        {
            await UniTask.WaitForSeconds(2f, true);
            CmdTraitSelected(UnityEngine.Random.Range(0, campUpgradeTraitUIs.Length));
        }
    }

    private void TimeOut()
    {
        AutoSelect().Forget();
    }

    /// <summary>
    /// Unsubscribes and locks the cards on every client, then after 0.9 seconds only the server
    /// submits a random index.
    /// </summary>
    private async UniTask AutoSelect()
    {
        NetworkSingleton<SharedUIHelper>.Instance.UITimeLimiter.OnTimeOut -= TimeOut;
        foreach (var item in campUpgradeTraitUIs)
        {
            item.uiSelectable.SetInteractable(false);
        }

        await UniTask.WaitForSeconds(0.9f, true);
        int index = UnityEngine.Random.Range(0, campUpgradeTraitUIs.Length);
            
        if (NetworkServer.active)
        {
            CmdTraitSelected(index);
            return;
        }
    }
}
