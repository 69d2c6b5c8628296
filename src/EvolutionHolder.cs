/*
 * Runs one player's trait evolution choice at a time, driven by the server over the network. The
 * server draws three weighted-random candidate traits, opens a session and broadcasts it to
 * clients. A pick made in the UI reaches the server through SelectUpgrade; the server records it
 * and sends the index back to every client. EndUpgradeSession then has the server swap the
 * upgrading trait for the chosen one, and all peers close the session. CurrentSession is the
 * shared state: an empty Id means no session is open, and Select calls made during a session are
 * queued and replayed after it ends.
 */
using CharacterStats.Traits;
using CyvaVan.Data;
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Data;
using Data.Traits;
using Mirror;
using Traits;
using UnityEngine;
using ZLinq;
using Random = UnityEngine.Random;
using Trait = Traits.Trait;

[SingletonLifeTime(LifeTime.Scene)]
public class EvolutionHolder : NetworkSingleton<EvolutionHolder>
{
  public event Action<EvolutionSession> OnSelectSessionStarted;
  public event Action<EvolutionSession> OnSelectSessionEnded;

  public event Action<int> OnSelected;

  public EvolutionSession CurrentSession;
  private Trait _currentTrait;

  /// <summary>
  /// Holds traits whose evolution was requested while another session was open; the queue is
  /// drained only on the server when a session ends.
  /// </summary>
  private readonly Queue<Trait> _traitQueue = new();

  public void Select(Trait trait)
  {
    if (!NetworkServer.active) return;

    // A non-empty Id means a session is open, so this request waits in the queue instead of
    // overwriting the open session.
    if (CurrentSession.Id != Ulid.Empty)
    {
      _traitQueue.Enqueue(trait);
      return;
    }

    // This is the only place _currentTrait is assigned, and it runs only on the server, so on a
    // pure client the field stays null.
    _currentTrait = trait;
    StartSelectSession(trait);
  }

  private void StartSelectSession(Trait trait)
  {
    var traitHolder = trait.Player.TraitHolder;
    var randomTraits = GetRandomTraits(traitHolder, trait.Data, trait.Data.Rank);

    // If fewer than three candidates are found, no session is opened and CurrentSession keeps its
    // empty Id.
    if (randomTraits.Length < 3)
      return;

    // CurrentChoices has length 1, so the guards in ServerSelectUpgrade and RpcOnUpgradeSelected
    // accept exactly one pick per session.
    var session = new EvolutionSession
    {
      PlayerId = trait.Player.PlayerObjectController.PlayerId,
      Id = Ulid.NewUlid(),
      ChoiceCount = 0,
      RandomTraits = randomTraits.AsValueEnumerable().Select(TraitInfo.From).ToArray(),
      CurrentChoices = new TraitInfo[1]
    };
    CurrentSession = session;

    RpcOnSelectSessionStarted(session);
  }

  private Data.Traits.Trait[] GetRandomTraits(TraitHolder traitHolder, Data.Traits.Trait trait, Rank dataRank)
  {
    var traits = new List<Data.Traits.Trait>();
    var tryRank = dataRank;
    while (traits.Count < 3)
    {
      var usePercent = new Dictionary<string, float>();
      if (tryRank == dataRank)
      {
        // At the requested rank, each slot reads its own table: slot 0 and slots past 1 use the
        // independent table, and slot 1 uses the king table when the player IsKing, otherwise the
        // conditional table.
        switch (traits.Count)
        {
          case 0:
          {
            var dict = Database.Search<IndependentTraitPercent>(tryRank.ToString())?.Percents;
            if (dict != null)
            {
              foreach (var kv in dict)
                usePercent[kv.Key] = kv.Value;
            }

            break;
          }
          case 1 when traitHolder.Player.IsKing:
          {
            var dict = Database.Search<DaddyTraitPercent>(tryRank.ToString())?.Percents;
            if (dict != null)
            {
              foreach (var kv in dict)
                usePercent[kv.Key] = kv.Value;
            }

            break;
          }
          case 1:
          {
            var dict = Database.Search<ConditionalTraitPercent>(tryRank.ToString())?.Percents;
            if (dict != null)
            {
              foreach (var kv in dict)
                usePercent[kv.Key] = kv.Value;
            }

            break;
          }
          default:
          {
            var dict = Database.Search<IndependentTraitPercent>(tryRank.ToString())?.Percents;
            if (dict != null)
            {
              foreach (var kv in dict)
                usePercent[kv.Key] = kv.Value;
            }

            break;
          }
        }
      }
      else
      {
        // After falling back to a lower rank, every remaining slot uses the independent table,
        // because tryRank is never raised again.
        var dict = Database.Search<IndependentTraitPercent>(tryRank.ToString())?.Percents;
        if (dict != null)
        {
          foreach (var kv in dict)
            usePercent[kv.Key] = kv.Value;
        }
      }

      // Drops ids already drawn and ids that are missing from the database or disabled, so the
      // three candidates are distinct.
      var filtered = usePercent.AsValueEnumerable()
        .Where(kv =>
          !traits.AsValueEnumerable().Any(t => t.Id == kv.Key) &&
          Database.TrySearch<Data.Traits.Trait>(kv.Key, out var trait) == true && trait.IsEnabled)
        .ToDictionary(kv => kv.Key, kv => kv.Value);

      // When nothing is left at this rank, the draw steps tryRank down and retries. It gives up
      // once tryRank reaches Legendary or below, and may then return fewer than three traits.
      if (filtered.Count <= 0)
      {
        if (tryRank <= Rank.Legendary)
          break;

        tryRank--;
        continue;
      }

      // Weighted pick. For example, with weights A=2 and B=3, total is 5; a randomValue of 3.4
      // skips A (cumulative 2) and selects B (cumulative 5).
      var total = filtered.Values.AsValueEnumerable().Sum();
      var randomValue = Random.Range(0f, total);
      var cumulative = 0f;

      foreach (var kv in filtered)
      {
        cumulative += kv.Value;
        if (randomValue > cumulative) continue;
        var selectedTrait = Database.Search<Data.Traits.Trait>(kv.Key);
        // A failed lookup adds nothing, so the while loop draws again for the same slot.
        if (selectedTrait == null)
          break;

        traits.Add(selectedTrait);
        break;
      }
    }

    traits.Shuffle();

    return traits.ToArray();
  }

  /// <summary>
  /// 세션이 시작되면 대상 클라이언트에게 값을 반환해줌.
  /// 대상 클라이언트에서는 CurrentSession을 현재 값으로 바꿔주고, 선택 UI를 보여줌.
  /// </summary>
  /// <param name="session"></param>
  [ClientRpc]
  private void RpcOnSelectSessionStarted(EvolutionSession session)
  {
    // Only the server (or host) records the offer, so the event is collected once rather than once
    // per client.
    if (NetworkServer.active)
    {
      StatisticCollector.Collect("evolutionOffered",
        new
        {
          sessionId = session.Id.ToString(),
          options = session.RandomTraits.AsValueEnumerable().Select(t => new { traitId = t.TraitData.Id }).ToArray()
        });
    }

    CurrentSession = session;
    OnSelectSessionStarted?.Invoke(session);
  }

  /// <summary>
  /// 클라이언트 혹은 서버에서 UI에서 선택했을 때 호출(키보드, 마우스 둘 다)
  /// 서버라면 즉시 선택 과정 실행
  /// 클라이언트라면 서버에게 요청
  /// </summary>
  /// <param name="index"></param>
  public void SelectUpgrade(int index)
  {
    if (CurrentSession.Id == Ulid.Empty)
      return;

    if (NetworkServer.active)
      ServerSelectUpgrade(index);
    else
      CmdSelectUpgrade(index);
  }

  /// <summary>
  /// 선택을 클라로부터 받음
  /// </summary>
  /// <param name="index"></param>
  [Command(requiresAuthority = false)]
  private void CmdSelectUpgrade(int index, NetworkConnectionToClient sender = null)
  {
    // Any client can call this; only the session's player may choose.
    if (PlayerManager.GetPlayer(CurrentSession.PlayerId)?.connectionToClient != sender)
      return;
    ServerSelectUpgrade(index);
  }

  /// <summary>
  /// These checks repeat the client-side checks because a Command can arrive with any index or
  /// after the pick has already been made.
  /// </summary>
  private void ServerSelectUpgrade(int index)
  {
    if (CurrentSession.Id == Ulid.Empty)
      return;
    if (CurrentSession.ChoiceCount >= CurrentSession.CurrentChoices.Length)
      return;
    if (CurrentSession.RandomTraits == null || index < 0 || index >= CurrentSession.RandomTraits.Length)
      return;

    var session = CurrentSession;
    session.CurrentChoices[session.ChoiceCount] = session.RandomTraits[index];
    session.ChoiceCount++;
    CurrentSession = session;

    StatisticCollector.Collect("evolutionSelected",
      new
      {
        sessionId = CurrentSession.Id.ToString(),
        traitId = CurrentSession.RandomTraits.Length > index ? CurrentSession.RandomTraits[index].TraitData.Id : null,
        index
      });

    // On a host this RPC also runs locally after the choice is already stored, so the client-side
    // guard there returns early.
    RpcOnUpgradeSelected(index);
  }

  /// <summary>
  /// 여기선 그냥 Index만 받아와서 넣고, 그대로 동시처리함.(클라)
  /// </summary>
  /// <param name="index"></param>
  [ClientRpc]
  private void RpcOnUpgradeSelected(int index)
  {
    var session = CurrentSession;
    // The finally block fires OnSelected even when a guard returns early, for example on a host
    // whose choice was already stored by ServerSelectUpgrade.
    try
    {
      if (session.Id == Ulid.Empty)
        return;

      if (session.CurrentChoices.Length <= session.ChoiceCount)
        return;

      if (index < 0 || session.RandomTraits.Length <= index)
        return;

      session.CurrentChoices[session.ChoiceCount] = session.RandomTraits[index];
      session.ChoiceCount++;
      CurrentSession = session;
    }
    finally
    {
      OnSelected?.Invoke(index);
    }
  }

  /// <summary>
  /// 선택한 Upgrade를 클라이언트쪽에 넘겨줌.
  /// 클라이언트측에서는 현재 가지고있는 Upgrade로 replace해주고, 선택 UI를 닫음.
  /// </summary>
  [Server]
  public void EndUpgradeSession()
  {
    this.RpcEndUpgradeSession(this.CurrentSession);
  }
  
  [ClientRpc]
  private void RpcEndUpgradeSession(EvolutionSession session)
  {
    RpcEndUpgradeSessionAsync(session).Forget();
  }

  private async UniTaskVoid RpcEndUpgradeSessionAsync(EvolutionSession session)
  {
    // Only the server creates the new permanent traits. Before each swap it awaits every shuffle
    // animation handler registered on the player's TraitHolder.
    if (NetworkServer.active)
    {
      foreach (var t in session.CurrentChoices)
      {
        var trait = TraitManager.CreateTrait(Database.Search<Data.Traits.Trait>(t.TraitData.Id));
        trait.TraitType = TraitType.Permanent;

        if (_currentTrait == null || _currentTrait.Player == null) continue;

        if (_currentTrait.Player.TraitHolder.OnShuffleAnimation.Count > 0)
        {
          await UniTask.WhenAll(Enumerable.Select(_currentTrait.Player.TraitHolder.OnShuffleAnimation,
            action => action(_currentTrait, Array.Empty<Data.Traits.Trait>()))
            .AsValueEnumerable()
            .ToArray());
        }
        _currentTrait.Player.TraitHolder.ReplaceTrait(_currentTrait, trait);
      }
    }

    if (_currentTrait != null && _currentTrait.Player != null)
    {
      _currentTrait.Player.TraitHolder.UpgradingTraitIds.Remove(_currentTrait.Data.Id);
    }
    MonoSingleton<SoundManager>.Instance.PauseAllAudioSource(AudioType.SFX, false);

    // Handlers run before the Id is cleared, so they still see the finished session.
    OnSelectSessionEnded?.Invoke(session);

    session.Id = Ulid.Empty;
    CurrentSession = session;

    if (NetworkServer.active)
    {
      // Dequeues until a Select actually opens a session. A queued trait that yields fewer than
      // three candidates leaves the Id empty, so the next one is tried. Entries whose trait or
      // player no longer tests true are skipped.
      while (_traitQueue.Count > 0 && CurrentSession.Id == Ulid.Empty)
      {
        var trait = _traitQueue.Dequeue();
        if (!trait || !trait.Player) continue;
        Select(trait);
      }
    }
  }
}
