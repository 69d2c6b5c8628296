/*
 * Runs a networked trait draft in which one player at a time picks a trait card and then names the
 * next player to pick. The server draws five traits, sends their ids to clients, and relays every
 * card or player click back out as a ClientRpc, so all instances play the same animations. Picks
 * alternate between cards and player portraits, and each player leaves _canSelectPlayerList once
 * made owner. Once that list is empty, the UI hides. AI owners pick at random after a short
 * real-time delay, and every tween ignores time scale so the UI keeps moving while the game is
 * paused.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using Data.Traits;
using Discord.Sdk;
using DOTweenPro.Scripts.UIAnimationsPro.UGUI;
using CyvaVan.Data;
using LitMotion;
using LitMotion.Extensions;
using Mirror;
using R3;
using TMPro;
using Traits;
using UI.SharedPointers;
using UnityEngine;
using UnityEngine.UI;
using ZLinq;
using Random = UnityEngine.Random;
using Trait = Data.Traits.Trait;

[SingletonLifeTime(LifeTime.Scene)]
public class TraitSelectUI : NetworkSingleton<TraitSelectUI>, ISharedUI
{
    [SerializeField] private List<TraitSelectElementUI> cardUIList = new();
    [SerializeField] private List<TraitSelectPlayerUI> playerUIList = new();
    [SerializeField] private Transform content;
    [SerializeField] private Canvas canvas;
    [SerializeField] private TextMeshProUGUI titleText;
    [SerializeField] private Image vignetteImage;
    [SerializeField] private Image backgroundImage;
    [SerializeField] private Image backgroundImage2;
    [SerializeField] private RectTransform cardPanel;
    [SerializeField] private Image showSelectPlayer;
    [SerializeField] private TMP_Text showSelectPlayerText;
    /// <summary>
    /// Snapshot of the transforms currently wobbling; the running motion reads this list every
    /// frame, so refilling it retargets the animation.
    /// </summary>
    private readonly List<RectTransform> _selectableTransformList = new();
    /// <summary>
    /// Players who have not yet been made select owner; each client fills it in ShowUIAsync and
    /// RpcSetSelectOwner removes each new owner, so an empty list means the draft is over.
    /// </summary>
    private readonly List<Player> _canSelectPlayerList = new();
    [SerializeField] private string _goText = "Go!";
    public string GoText => _goText;
    /// <summary>
    /// Player whose click the server currently acts on; SelectedAsync grants the chosen trait to
    /// this player.
    /// </summary>
    private Player _currentSelectOwner;
    private MotionHandle _selectableMotionHandle;

    protected override void Awake()
    {
        base.Awake();
        
        // Always enabled on game start.
        canvas.gameObject.SetActive(true);
        // Puts titles, backgrounds and cards into their hidden starting state so the first
        // ShowUIAsync animates from scratch.
        ResetUI();
    }

    /// <summary>
    /// Loops a rotation of -1 to +1 degrees on Z, yoyoing every 0.2 s, over the given transforms to
    /// mark them as clickable. Any previous wobble is cancelled first so two motions never fight
    /// over the same rotations. The static lambda gets this instance as state rather than capturing
    /// it.
    /// </summary>
    private void EnableSelectableAnimation<T>(ValueEnumerable<T, RectTransform> selectableTransformList)
        where T : struct, IValueEnumerator<RectTransform>, allows ref struct
    {
        _selectableTransformList.Clear();
        _selectableTransformList.AddRange(selectableTransformList);
        
        if (_selectableMotionHandle.IsActive())
        {
            _selectableMotionHandle.Cancel();
        }

        _selectableMotionHandle = LMotion.Create(-1f, 1f, 0.20f)
            .WithEase(Ease.InOutQuad)
            .WithLoops(-1, LoopType.Yoyo)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .Bind(this, static (value, state) =>
            {
                foreach (var selectableTransform in state._selectableTransformList)
                {
                    selectableTransform.localRotation = Quaternion.Euler(0, 0, value);
                }
            });
    }

    /// <summary>
    /// Stops the wobble and snaps every transform from the last Enable call back to zero rotation,
    /// so nothing stays tilted mid-swing.
    /// </summary>
    private void DisableSelectableAnimation()
    {
        if (_selectableMotionHandle.IsActive())
        {
            _selectableMotionHandle.Cancel();
        }

        foreach (var selectableTransform in _selectableTransformList)
        {
            selectableTransform.localRotation = Quaternion.identity;
        }
    }

    [ClientRpc]
    public void RpcShowUI(Ulid ulid)
    {
        // Hands the canvas to the shared UI queue under the given id; HideAsync later calls
        // DequeueUI to release it.
        this.EnqueueUI(canvas.gameObject, ulid);
    }

    /// <summary>
    /// Opening sequence run on the server and on clients alike. Every instance resets the candidate
    /// list, plays the Go banner with the first picker's name, and animates the title and panel.
    /// Only the server goes on to set the first owner, draw the cards and broadcast them.
    /// </summary>
    public async UniTask ShowUIAsync()
    {
        _canSelectPlayerList.Clear();
        _canSelectPlayerList.AddRange(PlayerManager.Players.Select(static x => x.Player));
        await MonoSingleton<UpgradeGo>.Instance.PlayGoAnimationAsync(LanguageManager.Text(GoText).Format(PlayerManager.Daddy.PlayerObjectController.Username));
        
        if (NetworkServer.active)
        {
            _currentSelectOwner = PlayerManager.Daddy;
            SharedUIHelper.Instance.Show(_currentSelectOwner, 20f, SharedEdgeUIType.KingIsSelecting);
            // Tells every client who picks first, which also removes that player from each
            // client's candidate list.
            RpcSetSelectOwner(PlayerManager.Daddy);
        }
        
        foreach (var cardUI in cardUIList)
        {
            cardUI.gameObject.SetActive(true);
        }

        await ShowTitleAsync();
        await ShowPanelAsync();

        // Clients stop here and wait for RpcShowCards, so the server stays the only source of the
        // drawn traits.
        if (!NetworkServer.active) return;
        
        var cardDataList = GetCardDataList();
        
        if (NetworkServer.active)
        {
            StatisticCollector.Collect("traitOffered", new
            {
                Traits = cardDataList.Select(t => new { Id = t.Id, Rank = t.Rank.ToString() }).ToArray()
            });
        }
        
        ShowSelectPlayerAsync("Script_SelectPlayer").Forget();
        // Only trait ids are sent; each client resolves them through Database.Search.
        RpcShowCards(cardDataList.Select(static x => x.Id).ToArray());
    }

    /// <summary>
    /// Applies a new select owner on every client. Only that owner's local view gets the card
    /// wobble, and all card and player elements are tagged with the owner's PlayerId.
    /// </summary>
    [ClientRpc]
    private void RpcSetSelectOwner(Player player)
    {
        _currentSelectOwner = player;
        _canSelectPlayerList.Remove(player);

        if (player == LocalPlayer.Player)
        {
            EnableSelectableAnimation(cardUIList.Select(static x => x.transform as RectTransform));
        }
        else
        {
            DisableSelectableAnimation();
        }
        
        foreach (var cardUI in cardUIList)
        {
            cardUI.SetNetworkConnection(player.PlayerObjectController.PlayerId);
        }
        
        foreach (var playerUI in playerUIList)
        {
            playerUI.SetNetworkConnection(player.PlayerObjectController.PlayerId);
        }
    }

    /// <summary>
    /// Fades a backing panel to 0.4 alpha and the prompt text to full over 0.3 s, holds, then fades
    /// both out. The hold is 1 s plus 0.1 s per rendered character, so a 20-character prompt stays
    /// for 3 s.
    /// </summary>
    private async UniTask ShowSelectPlayerAsync(string text)
    {
        showSelectPlayer.gameObject.SetActive(true);
        showSelectPlayerText.text = LanguageManager.Text(text);
        LMotion.Create(0f, 0.4f, 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToColorA(showSelectPlayer);
        await LMotion.Create(0f, 1f, 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToColorA(showSelectPlayerText);
        await UniTask.Delay(TimeSpan.FromSeconds(1f + showSelectPlayerText.textInfo.characterCount * 0.1f), true);
        LMotion.Create(0.4f, 0f, 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToColorA(showSelectPlayer);
        await LMotion.Create(1f, 0f, 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToColorA(showSelectPlayerText);
        showSelectPlayer.gameObject.SetActive(false);
    }

    [ClientRpc]
    private void RpcShowCards(string[] cardDataArray)
    {
        // Each id is looked up locally; the resulting array must hold at least as many traits as
        // cardUIList has cards.
        ShowCardsAsync(cardDataArray.Select(Database.Search<Trait>).ToArray()).Forget();
    }

    /// <summary>
    /// Sent by the server after a card is taken; the array holds only players who have not been
    /// owner yet.
    /// </summary>
    [ClientRpc]
    private void RpcShowPlayers(PlayerObjectController[] playerDataArray)
    {
        ShowPlayersAsync(playerDataArray).Forget();
        
        // Only the owner's own screen wobbles the portraits, since only that player's choice
        // counts.
        if (_currentSelectOwner == LocalPlayer.Player)
        {
            EnableSelectableAnimation(playerUIList.Select(static x => x.transform as RectTransform));
        }
    }

    /// <summary>
    /// Shrinks the card panel to zero and lifts it 100 units to make room, then hides all
    /// portraits. Only the first playerDataArray.Length are re-enabled, each bound to its index so
    /// OnPlayerSelected can find it; the array must not be longer than playerUIList.
    /// </summary>
    private async UniTask ShowPlayersAsync(PlayerObjectController[] playerDataArray)
    {
        LMotion.Create(Vector2.one, Vector2.zero, 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(cardPanel);
        ShowSelectPlayerAsync("UI_SelectNextPlayer").Forget();
        await LMotion.Create(new Vector2(0f, 0f), new Vector2(0f, 100f), 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAnchoredPosition(cardPanel);

        foreach (var playerUIElement in playerUIList)
        {
            playerUIElement.gameObject.SetActive(false);
        }

        for (int i = 0; i < playerDataArray.Length; i++)
        {
            var playerUIElement = playerUIList[i];
            playerUIElement.gameObject.SetActive(true);
            playerUIElement.ShowAsync(OnPlayerSelected, i, playerDataArray[i]).Forget();
            playerUIElement.MakeAvailable();
        }
    }

    /// <summary>
    /// Reverses ShowPlayersAsync's panel move, though the scale tween starts at 0.8 rather than
    /// zero, and hides every portrait.
    /// </summary>
    private void HidePlayerSelection()
    {
        LMotion.Create(Vector2.one * 0.8f, Vector2.one, 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(cardPanel);
        LMotion.Create(new Vector2(0f, 100f), new Vector2(0f, 0f), 0.3f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAnchoredPosition(cardPanel);

        foreach (var playerUI in playerUIList)
        {
            playerUI.HideAsync().Forget();
        }
    }

    /// <summary>
    /// Any instance's callback can fire, but only the server turns it into RpcPlayerSelected, so
    /// the pick is broadcast once.
    /// </summary>
    private void OnPlayerSelected(int index)
    {
        if (!NetworkServer.active) return;
        RpcPlayerSelected(index);
    }

    [ClientRpc]
    private void RpcPlayerSelected(int index)
    {
        PlayerSelectedAsync(index).Forget();
    }

    /// <summary>
    /// Runs on every client when a portrait is chosen: cards become clickable again and the panel
    /// returns. The server then makes the chosen player owner, points at them, and, for an AI
    /// player, starts an automatic card pick.
    /// </summary>
    private UniTask PlayerSelectedAsync(int index)
    {
        MakeCardsAvailable();
        playerUIList[index].OnSelectedAsync().Forget();
        // The index is into playerUIList; the element's stored PlayerId is what maps it back to a
        // player record.
        var player = PlayerManager.Players[playerUIList[index].PlayerId].Player;
        HidePlayerSelection();
        
        if (player == LocalPlayer.Player)
        {
            ShowSelectPlayerAsync("Script_SelectPlayer").Forget();
        }
        
        if (NetworkServer.active)
        {
            _currentSelectOwner = player;
            RpcSetSelectOwner(player);
            SharedPointerManager.Instance.Show(player);
            
            if (player.PlayerController.PlayerType == PlayerType.AI)
            {
                AISelectAsync().Forget();
            }

            if (_canSelectPlayerList.Count == 0)
            {
                RpcHideUI();
            }
        }

        return UniTask.CompletedTask;
    }

    /// <summary>
    /// After 2 real-time seconds, picks a random active card by sorting active indices on random
    /// keys. FirstOrDefault yields 0 if no card is active.
    /// </summary>
    private async UniTask AISelectAsync()
    {
        if (_canSelectPlayerList.Count == 0)
        {
            RpcHideUI();
        }
        await UniTask.Delay(TimeSpan.FromSeconds(2), true);
        var selectedIndex = cardUIList.Select(static (_, i) => i).Where(x => cardUIList[x].gameObject.activeSelf).OrderBy(static _ => Random.Range(0f, 1f)).FirstOrDefault();
        cardUIList[selectedIndex].RpcAISelect().Forget();
    }

    /// <summary>
    /// Cards stay unclickable until the whole deal animation has finished.
    /// </summary>
    private async UniTask ShowCardsAsync(Trait[] cardDataArray)
    {
        await ShowCardsAnimationAsync(cardDataArray);
        MakeCardsAvailable();
    }

    private void MakeCardsAvailable()
    {
        foreach (var cardUI in cardUIList)
        {
            cardUI.MakeAvailable();
        }
    }

    /// <summary>
    /// Deals the cards one by one, 0.05 s apart; each card is reset and its PlayerId tag cleared to
    /// 0 before showing face-up. The extra 0.2 s wait lets the last card settle before
    /// MakeCardsAvailable.
    /// </summary>
    private async UniTask ShowCardsAnimationAsync(Trait[] cardDataArray)
    {
        for (var index = 0; index < cardUIList.Count; index++)
        {
            var cardUI = cardUIList[index];
            cardUI.ResetUI();
            cardUI.SetNetworkConnection(0);
            cardUI.ShowAsync(OnSelected, cardDataArray[index]).Forget();
            cardUI.FlipAsync(true).Forget();
            await UniTask.Delay(TimeSpan.FromSeconds(0.05f), true);
        }
        
        await UniTask.Delay(TimeSpan.FromSeconds(0.2f), true);
    }

    /// <summary>
    /// Draws five slots, each filtered to enabled, non-Instant traits: Epic or Legendary, Dark,
    /// Common, Common, then Epic or Legendary again. The Legendary exclusion on the Dark slot has
    /// no effect once Rank must equal Dark. Throws if any slot comes back null, and finally
    /// shuffles the slots by random sort keys so the rank layout is not fixed on screen.
    /// </summary>
    private Trait[] GetCardDataList()
    {
        var list = new[]
        {
            Database.GetAll<Trait>().Where(x => x.IsEnabled).Where(x => x.Rank != Rank.Instant).Where(x => x.Rank is Rank.Epic or Rank.Legendary).RandomPick(),
            Database.GetAll<Trait>().Where(x => x.IsEnabled).Where(x => x.Rank != Rank.Instant).Where(x => x.Rank != Rank.Legendary).Where(x => x.Rank == Rank.Dark).RandomPick(),
            Database.GetAll<Trait>().Where(x => x.IsEnabled).Where(x => x.Rank != Rank.Instant).Where(x => x.Rank == Rank.Common).RandomPick(),
            Database.GetAll<Trait>().Where(x => x.IsEnabled).Where(x => x.Rank != Rank.Instant).Where(x => x.Rank == Rank.Common).RandomPick(),
            Database.GetAll<Trait>().Where(x => x.IsEnabled).Where(x => x.Rank != Rank.Instant).Where(x => x.Rank is Rank.Epic or Rank.Legendary).RandomPick()
        };
        
        if (list.Any(x => x == null))
        {
            throw new Exception("Not enough traits available to select from.");
        }

        return list.OrderBy(static _ => Random.Range(0f, 1f)).ToArray();
    }

    /// <summary>
    /// Server-only entry for a card click; it logs which trait was taken and at what position, then
    /// broadcasts the pick.
    /// </summary>
    private void OnSelected(int index)
    {
        if (!NetworkServer.active) return;
        
        StatisticCollector.Collect("traitSelected", new
        {
            TraitId = cardUIList[index].Trait?.Id,
            TraitRank = cardUIList[index].Trait?.Rank.ToString(),
            Index = index,
        });
        RpcSelected(index);
    }

    [ClientRpc]
    private void RpcSelected(int index)
    {
        SelectedAsync(index).Forget();
    }

    /// <summary>
    /// On every client, stops the wobble, plays the pick animation and locks all cards. On the
    /// server, it raises the owner's trait cap by one before adding the new permanent trait, so the
    /// add fits under the cap. It then offers the remaining players as next picker, or hides the UI
    /// if none remain.
    /// </summary>
    private UniTask SelectedAsync(int index)
    {
        DisableSelectableAnimation();
        cardUIList[index].OnSelectedAsync().Forget();
        
        foreach (var cardUI in cardUIList)
        {
            cardUI.MakeUnavailable();
        }
        
        if (!NetworkServer.active) return UniTask.CompletedTask;

        _currentSelectOwner.TraitHolder.RpcSetMaxTraitCount( _currentSelectOwner.TraitHolder.MaxTraitCount + 1);
        var trait = TraitManager.CreateTrait(cardUIList[index].Trait);
        trait.TraitType = TraitType.Permanent;
        _currentSelectOwner.TraitHolder.AddTrait(trait);

        RpcShowPlayers(_canSelectPlayerList.Select(static x => x.PlayerObjectController).ToArray());
        
        if (_canSelectPlayerList.Count == 0)
        {
            RpcHideUI();
        }
        
        if (_currentSelectOwner.PlayerController.PlayerType != PlayerType.AI) return UniTask.CompletedTask;
        
        // An AI owner also has to name the next picker, so that is automated too.
        AIPlayerSelectAsync().Forget();

        return UniTask.CompletedTask;
    }

    /// <summary>
    /// Mirrors AISelectAsync for portraits: ends the draft if nobody is left, otherwise clicks a
    /// random active portrait after 1 real-time second.
    /// </summary>
    private async UniTask AIPlayerSelectAsync()
    {
        if (_canSelectPlayerList.Count == 0)
        {
            RpcHideUI();
            return;
        }
        await UniTask.Delay(TimeSpan.FromSeconds(1), true);
        var selectedIndex = playerUIList.Select(static (_, i) => i).Where(x => playerUIList[x].gameObject.activeSelf).OrderBy(static _ => Random.Range(0f, 1f)).FirstOrDefault();
        playerUIList[selectedIndex].RpcAISelect().Forget();
    }

    /// <summary>
    /// Squash-and-stretch pop: scale goes 0 to (1.2, 1), then to (1, 1.2), then Y eases back to 1,
    /// leaving the title at (1, 1) before a 0.5 s pause.
    /// </summary>
    private async UniTask ShowTitleAsync()
    {
        await LMotion.Create(Vector2.zero, new Vector2(1.2f, 1f), 0.2f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(titleText.transform);
        await LMotion.Create(new Vector2(1.2f, 1f), new Vector2(1f, 1.2f), 0.1f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(titleText.transform);
        await LMotion.Create(1.2f, 1f, 0.1f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleY(titleText.transform);
        await UniTask.Delay(TimeSpan.FromSeconds(0.5), true);
    }

    /// <summary>
    /// Fades in the vignette and half-alpha backdrop while scaling the main background up. It then
    /// slides the title up to y = 425 over 0.5 s, but only waits 0.2 s, so cards start appearing
    /// while the title is still moving.
    /// </summary>
    private async UniTask ShowPanelAsync()
    {
        titleText.rectTransform.anchoredPosition = new Vector2(0, 0);
        
        LMotion.Create(0f, 1f, 0.5f).WithEase(Ease.InQuad).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToColorA(vignetteImage);
        LMotion.Create(0f, 0.5f, 0.2f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToColorA(backgroundImage2);
        await LMotion.Create(new Vector2(0, 0), new Vector2(1, 1), 0.35f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(backgroundImage.rectTransform);
        
        LMotion.Create(0f, 425f, 0.5f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToAnchoredPositionY(titleText.rectTransform);
        await UniTask.Delay(TimeSpan.FromSeconds(0.2), true);
    }

    /// <summary>
    /// Squashes the title to zero and waits, then starts the backdrop fade-outs without waiting. It
    /// resets the UI and releases the queue slot claimed in RpcShowUI.
    /// </summary>
    public async UniTask HideAsync()
    {
        await LMotion.Create(new Vector2(1f, 1f), new Vector2(1.1f, 0.9f), 0.2f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(titleText.transform);
        await LMotion.Create(new Vector2(1.1f, 0.9f), Vector2.zero, 0.2f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(titleText.transform);
        LMotion.Create(1f, 0f, 0.5f).WithEase(Ease.OutQuad).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToColorA(vignetteImage);
        LMotion.Create(0.5f, 0f, 0.5f).WithScheduler(MotionScheduler.UpdateIgnoreTimeScale).BindToColorA(backgroundImage2);
        LMotion.Create(new Vector2(1, 1), new Vector2(0, 0), 0.35f)
            .WithEase(Ease.OutQuad)
            .WithScheduler(MotionScheduler.UpdateIgnoreTimeScale)
            .BindToLocalScaleXY(backgroundImage.rectTransform);
        ResetUI();
        this.DequeueUI();
    }

    [ClientRpc]
    private void RpcHideUI()
    {
        HideAsync().Forget();
    }
    
    /// <summary>
    /// Restores the hidden start state: title and background at zero scale, overlays fully
    /// transparent, card panel at origin and full scale, wobble off. Cards are active but
    /// zero-scaled, and all portraits are active again.
    /// </summary>
    private void ResetUI()
    {
        titleText.rectTransform.anchoredPosition = new Vector2(0, 0);
        titleText.rectTransform.localScale = Vector3.zero;
        backgroundImage.rectTransform.localScale = Vector3.zero;
        backgroundImage2.color = new Color(0, 0, 0, 0);
        vignetteImage.color = new Color(0, 0, 0, 0);
        cardPanel.anchoredPosition = new Vector2(0, 0);
        cardPanel.localScale = Vector3.one;
        DisableSelectableAnimation();
        
        foreach (var cardUI in cardUIList)
        {
            cardUI.transform.localScale = Vector3.zero;
            cardUI.gameObject.SetActive(true);
        }

        foreach (var playerUI in playerUIList)
        {
            playerUI.gameObject.SetActive(true);
        }
    }
}
