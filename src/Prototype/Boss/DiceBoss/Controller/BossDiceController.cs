using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using R3;
using Mirror;
using Data.Items;
using CyvaVan.Data;
using UnityEngine;
using UnityEngine.Pool;
using ObservableCollections;

namespace Prototype.Boss.DiceBoss.Controller
{
  /// <summary>
  /// Server-side matcher between spawned dice and the boss's HUD target faces. Confirmation timers
  /// run on the server and are mirrored to clients by RPC; only the server decides what is
  /// confirmed.
  /// </summary>
  public class BossDiceController : NetworkBehaviour, IAsyncDisposable
  {
    [SerializeField] protected string diceItemId = "Item_Dice";

    protected DisposableBag _disposableBag;
    private BossDiceHudController _bossDiceHudController;
    [SerializeField] private float confirmTime = 2.0f;
    private float _skillTimerDuration;
    protected DiceItemEvent[] Dices;
    protected readonly ObservableList<DiceFace> _currentDiceFaces = new ObservableList<DiceFace>();
    public IReadOnlyObservableList<DiceFace> CurrentDiceFaces => _currentDiceFaces;
    public bool IsCompleted { get; private set; } = true;

    // 확인 중인 HUD와 취소 토큰 관리
    Dictionary<int, CancellationTokenSource> _confirmationTokens = new();

    // 확정된 HUD와 다이스 매칭 (HUD Index -> Dice Index)
    HashSet<int> _confirmedHudIndices = new();
    Dictionary<int, int> _confirmedHudToDiceMap = new(); // HUD Index -> Dice Index

    // 취소된 확정의 진행도 저장
    Dictionary<int, float> _hudProgressMap = new();

    // 다이스별 이전 굴림 상태 추적 (IsRolling 변경 감지용)
    private bool[] _previousRollingStates = Array.Empty<bool>();

    public void Initialize(
      int seed,
      BossDiceHudController bossDiceHudController,
      uint diceCount,
      float skillTimerDuration
    )
    {
      IsCompleted = false;
      _disposableBag = new DisposableBag();
      _bossDiceHudController = bossDiceHudController;
      _skillTimerDuration = skillTimerDuration;

      // 매칭 상태 초기화
      _confirmedHudIndices.Clear();
      _confirmedHudToDiceMap.Clear();
      _confirmationTokens.Clear();
      _hudProgressMap.Clear();
      _previousRollingStates = Array.Empty<bool>();

      var random = new System.Random(seed);
      // Faces already shown as HUD targets are excluded, so dice start on non-target faces. If all
      // six are targets this list is empty and the modulo in SpawnDices divides by zero.
      var faceValues = Enumerable.Range(1, 6)
        .Select(x => new DiceFace(x))
        .Where(x => !_bossDiceHudController.Container.Dices.Any(hud => hud.CurrentFace == x))
        .OrderBy(_ => random.Next())
        .ToList();

      SpawnDices(diceCount, faceValues);
    }

    protected virtual void SpawnDices(uint diceCount, List<DiceFace> availableFaces)
    {
      Dices = new DiceItemEvent[diceCount];
      _previousRollingStates = new bool[diceCount];
      for (var i = 0; i < diceCount; ++i)
      {
        // 서버만 Dice 생성 (NetworkServer.Spawn으로 모든 클라이언트에 배포)
        if (NetworkServer.active)
        {
          var item = Database.Search<Data.Items.Item>(diceItemId);

          var leftPos = new Vector2(-WorldBound.Collider2D.bounds.extents.x, 0f);
          var rightPos = new Vector2(WorldBound.Collider2D.bounds.extents.x, 0f);
          // Evenly spaced across the arena width, excluding both edges: with 3 dice the fractions
          // are 0.25, 0.5 and 0.75.
          var spawnPos = Vector2.Lerp(leftPos, rightPos, (i + 1) / (diceCount + 1f));
          var spawnedObject = item.Spawn(spawnPos, Quaternion.identity, float.NaN, ItemSpawnType.Drop);
          var spawnedItem = spawnedObject.GetComponent<DiceItemEvent>();
          // A skipped slot stays null in Dices, and every loop over Dices must tolerate that.
          // _currentDiceFaces then gets no entry for it, so later dice are shifted against their
          // Dices index.
          if (spawnedItem == null)
            continue;

          // Faces repeat cyclically when there are more dice than available faces: with 4 faces,
          // dice 4 and 5 get faces 0 and 1.
          var face = availableFaces[i % availableFaces.Count];
          spawnedItem.SetInitialFace(face);
          spawnedItem.RpcSetInitialFace(face); // 모든 클라이언트에서 초기 Face 설정

          // 1-2번 다이스는 반드시 다른 Behavior, 나머지는 랜덤
          if (i < 2)
          {
            spawnedItem.Behavior = i == 0 ? DiceBehavior.FirstMover : DiceBehavior.SecondMover;
          }
          else
          {
            spawnedItem.Behavior = UnityEngine.Random.value < 0.5f
              ? DiceBehavior.FirstMover
              : DiceBehavior.SecondMover;
          }

          // 변경을 감지하기 위해 Skip(1) 사용
          spawnedItem.CurrentFace.Skip(1)
            .Subscribe(_ => UpdateDiceState())
            .AddTo(ref _disposableBag);

          Dices[i] = spawnedItem;
          _currentDiceFaces.Add(face);
          _previousRollingStates[i] = spawnedItem.IsRolling;
        }
      }
    }

    /// <summary>
    /// 서버에서 다이스 상태 변경 감지
    /// </summary>
    void Update()
    {
      // Clients only mirror timers through RPCs. Running the matcher there would start timers with
      // no server authority.
      if (!isServer) return;
      if (Dices == null || IsCompleted) return;

      // 다이스 중 하나라도 IsRolling이 변경되었는지 확인
      for (int i = 0; i < Dices.Length; i++)
      {
        var dice = Dices[i];
        if (dice == null) continue;

        if (_previousRollingStates[i] != dice.IsRolling)
        {
          _previousRollingStates[i] = dice.IsRolling;

          // 변경사항이 있으면 즉시 확인
          UpdateDiceState();
          // Only the first change found is handled per frame. The full rescan in UpdateDiceState
          // covers every die, so other changes still count, and any left are caught on later
          // frames.
          return;
        }
      }
    }

    /// <summary>
    /// Runs on face changes and on rolling-state changes. Each pass first revalidates confirmed
    /// HUDs, then assigns free, settled dice to unconfirmed HUDs, then cancels timers whose HUD
    /// lost its match, then starts timers for new matches.
    /// </summary>
    protected void UpdateDiceState()
    {
      if (!isServer) return;
      if (_bossDiceHudController == null || _bossDiceHudController.Container == null || Dices == null)
        return;

      // 현재 HUD 순서 (질문의 조건 순서)
      var hudTargetFaces = _bossDiceHudController.Container.Dices
        .Select(d => d.CurrentFace)
        .ToList();

      // 1. 기존 확정된 매칭 검증: Face가 바뀐 다이스는 해제
      var invalidConfirmations = new List<int>();
      var updatedDiceMatches = new Dictionary<int, int>();

      // A confirmation is tied to the face, not to one die. It survives if any settled die still
      // shows the target face, and the mapping moves to that die.
      foreach (var kvp in _confirmedHudToDiceMap.ToArray())
      {
        var hudIndex = kvp.Key;
        var diceIndex = kvp.Value;
        var targetFace = hudTargetFaces[hudIndex];

        // 현재 다이스를 검사하여 매칭이 여전히 유효한지 확인 (다이스 종류와 무관하게 Face만 체크)
        int? currentMatchingDiceIndex = null;
        for (int i = 0; i < Dices.Length; i++)
        {
          var dice = Dices[i];
          if (dice == null || dice.IsRolling) continue;

          var diceFace = dice.CurrentFace.CurrentValue;
          // 다이스의 현재 Face가 타겟 Face와 일치하는지만 확인
          if (diceFace == targetFace)
          {
            currentMatchingDiceIndex = i;
            break;
          }
        }

        if (currentMatchingDiceIndex == null)
        {
          invalidConfirmations.Add(hudIndex);
        }
        // 매칭 유지됨
        else if (diceIndex != currentMatchingDiceIndex.Value)
        {
          updatedDiceMatches[hudIndex] = currentMatchingDiceIndex.Value;
        }
      }

      // 매칭 해제
      foreach (var hudIndex in invalidConfirmations.ToArray())
      {
        _confirmedHudIndices.Remove(hudIndex);
        _confirmedHudToDiceMap.Remove(hudIndex);

        // 확정 해제 시 취소 연출 재생
        RpcCancelConfirmation(hudIndex, playCancelEffect: true);
      }

      // 매칭 업데이트 (개수 변경 없음, 매핑만 변경)
      foreach (var kvp in updatedDiceMatches.ToArray())
      {
        _confirmedHudToDiceMap[kvp.Key] = kvp.Value;
      }

      // 2. 새로운 매칭 확인 (HUD를 기준으로 조건과 매칭 중인지 반복)
      var newMatches = new Dictionary<int, int>();
      var usedDiceIndices = new HashSet<int>();

      // 이미 매칭된 다이스는 제외
      foreach (var diceIndex in _confirmedHudToDiceMap.Values)
      {
        usedDiceIndices.Add(diceIndex);
      }

      // 다이스 먼저 iterate하고 각 다이스의 Face와 HUD의 타겟 Face를 비교
      for (int diceIndex = 0; diceIndex < Dices.Length; diceIndex++)
      {
        var dice = Dices[diceIndex];
        if (dice == null || dice.IsRolling) continue;

        // 다이스의 현재 Face를 복사
        _currentDiceFaces[diceIndex] = dice.CurrentFace.CurrentValue;

        // 다이스가 매칭에 포함되지 않은 경우에만 새 매칭 확인
        if (!usedDiceIndices.Contains(diceIndex))
        {
          var currentFace = dice.CurrentFace.CurrentValue;

          // 모든 HUD를 검사하여 타겟 Face와 일치하는지 확인
          for (int hudIndex = 0; hudIndex < hudTargetFaces.Count; hudIndex++)
          {
            // 이미 매칭됐거나 확정된 HUD는 제외
            if (newMatches.ContainsKey(hudIndex) || _confirmedHudIndices.Contains(hudIndex))
              continue;

            var targetFace = hudTargetFaces[hudIndex];

            // HUD의 타겟 Face와 다이스의 현재 Face가 일치하는지만 확인 (다이스 종류와 무관)
            if (currentFace == targetFace)
            {
              newMatches[hudIndex] = diceIndex;
              usedDiceIndices.Add(diceIndex);
              break;
            }
          }
        }
      }

      // HUD 인덱스와 연관된 진행 중인 확정 취소(매칭이 변경되어 더 이상 유효하지 않은 경우)
      var cancelledConfirmations = new List<int>();

      // ToList snapshots the dictionary so it is not changed while enumerating. Removal is
      // deferred to the next loop.
      foreach (var kvp in _confirmationTokens.ToList())
      {
        var hudIndex = kvp.Key;
        var cts = kvp.Value;

        // 새로운 매칭에 포함되지 않은 경우 취소
        if (!newMatches.ContainsKey(hudIndex))
        {
          cts.Cancel();
          cts.Dispose();
          cancelledConfirmations.Add(hudIndex);

          // 현재 진행도를 저장
          float currentProgress = _bossDiceHudController.Container.Dices[hudIndex].DiceHud.GetCurrentProgress();
          _hudProgressMap[hudIndex] = currentProgress;

          // 매칭 변경으로 인한 취소도 취소 연출 재생
          RpcCancelConfirmation(hudIndex, playCancelEffect: true);
        }
      }

      foreach (var hudIndex in cancelledConfirmations)
      {
        _confirmationTokens.Remove(hudIndex);
      }

      // 새로운 매칭에 대해 확정 시작
      foreach (var kvp in newMatches)
      {
        var hudIndex = kvp.Key;
        var diceIndex = kvp.Value;

        // 이미 확정 중이거나 확정된 경우 스킵
        if (_confirmationTokens.ContainsKey(hudIndex))
          continue;

        // 진행도 초기화 (새로운 매칭이 생성됨)
        _hudProgressMap.Remove(hudIndex);

        var targetFace = hudTargetFaces[hudIndex];
        StartConfirmationForHud(hudIndex, diceIndex, targetFace, hudTargetFaces).Forget();
      }

      // 매칭에서 제거된 진행도 정리
      var progressToRemove = _hudProgressMap.Keys
        .Where(k => !newMatches.ContainsKey(k) && !_confirmedHudIndices.Contains(k))
        .ToList();
      foreach (var hudIndex in progressToRemove)
      {
        _hudProgressMap.Remove(hudIndex);
      }
    }

    /// <summary>
    /// 서버 주도: 특정 HUD 확정 시작 - 모든 클라이언트에 RPC 전송
    /// </summary>
    async UniTaskVoid StartConfirmationForHud(
      int hudIndex,
      int diceIndex,
      DiceFace currentFace,
      System.Collections.Generic.List<DiceFace> allTargetDices
    )
    {
      if (!isServer) return;
      if (_confirmedHudIndices.Contains(hudIndex))
        return;

      if (_bossDiceHudController?.Container == null || Dices == null)
        return;

      var cts = new CancellationTokenSource();
      // The token is registered before the await so that UpdateDiceState and DisposeAsync can
      // cancel it. The finally block always unregisters it, including on the early return.
      _confirmationTokens[hudIndex] = cts;

      try
      {
        var dice = Dices[diceIndex];
        if (dice == null || dice.IsRolling || dice.CurrentFace.CurrentValue != currentFace)
        {
          return;
        }

        // 저장된 진행도 가져오기 (없으면 0으로 시작)
        float initialProgress = _hudProgressMap.TryGetValue(hudIndex, out float savedProgress) ? savedProgress : 0f;

        // 모든 클라이언트에 타이머 시작 RPC 전송
        RpcStartConfirmationTimer(hudIndex, confirmTime, _skillTimerDuration, initialProgress);

        // 서버에서 동일한 로직 실행 (타이밍 제어)
        await _bossDiceHudController.Container.Dices[hudIndex].DiceHud
          .StartConfirmationTimer(confirmTime, _skillTimerDuration, initialProgress)
          .AttachExternalCancellation(cts.Token);

        // 타이머 완료 후 다이스가 여전히 현재 조건에 부합하는지 다시 확인
        bool diceMatchesCondition = false;
        // Any settled die with the face is accepted after the timer, not only the die originally
        // matched.
        int matchingDiceIndex = -1;

        for (int i = 0; i < Dices.Length; i++)
        {
          var d = Dices[i];
          if (d == null || d.IsRolling) continue;

          if (d.CurrentFace.CurrentValue == currentFace)
          {
            diceMatchesCondition = true;
            matchingDiceIndex = i;
            break;
          }
        }

        if (!diceMatchesCondition)
        {
          // 매칭이 변경되었으면 취소
          RpcCancelConfirmation(hudIndex, false); // 매칭 변경 - 취소 연출 없음
          return;
        }

        // 확정 완료
        _confirmedHudIndices.Add(hudIndex);
        _confirmedHudToDiceMap[hudIndex] = matchingDiceIndex;

        // 완료된 확정의 진행도는 제거
        _hudProgressMap.Remove(hudIndex);

        // 모든 HUD가 확정되었는지 확인
        if (_confirmedHudIndices.Count == allTargetDices.Count)
        {
          IsCompleted = true;
        }
      }
      catch (OperationCanceledException)
      {
        // 무시
      }
      finally
      {
        // Removal runs even after cancellation. UpdateDiceState may already have disposed this
        // source and removed the entry.
        _confirmationTokens.Remove(hudIndex);
      }
    }

    /// <summary>
    /// 비동기 정리: 모든 다이스를 동시에 제거
    /// </summary>
    public async ValueTask DisposeAsync(bool isFailure = false)
    {
      // Face subscriptions are disposed first, so despawning dice cannot trigger UpdateDiceState
      // during teardown.
      _disposableBag.Dispose();

      // 진행 중인 확정 토큰 모두 취소
      foreach (var kvp in _confirmationTokens.ToArray())
      {
        kvp.Value.Cancel();
        kvp.Value.Dispose();
      }
      _confirmationTokens.Clear();

      // 다이스 제거 (서버에서만) + Run Away 연출 시작
      if (Dices != null && NetworkServer.active)
      {
        using var _ = ListPool<UniTask>.Get(out var despawnTasks);

        foreach (var dice in Dices)
        {
          if (dice == null) continue;

          // Run Away 연출을 모든 클라이언트에 시작
          dice.RpcDespawn(isFailure);

          // 서버에서도 동일한 Run Away 연출 시작
          despawnTasks.Add(dice.DespawnAsync(isFailure));
        }

        // The server waits for every die's despawn effect before clearing state, so Dices is never
        // null while an animation is still referencing it.
        await UniTask.WhenAll(despawnTasks);
      }

      // 상태 정리
      _currentDiceFaces.Clear();
      _confirmedHudIndices.Clear();
      _confirmedHudToDiceMap.Clear();
      _hudProgressMap.Clear();
      _previousRollingStates = Array.Empty<bool>();
      Dices = null;
      IsCompleted = true;
    }

    async ValueTask IAsyncDisposable.DisposeAsync()
    {
      await DisposeAsync();
    }

    #region Rpc Methods

    /// <summary>
    /// 확정 타이머 시작 요청 (서버 -> 모든 클라이언트)
    /// </summary>
    [ClientRpc]
    private void RpcStartConfirmationTimer(
      int hudIndex,
      float confirmTime,
      float skillTimerDuration,
      float initialProgress
    )
    {
      // 서버는 이미 로컬에서 실행하므로 스킵
      if (isServer) return;

      if (_bossDiceHudController?.Container == null)
        return;

      // The index comes over the network, so it is bounds-checked against this client's HUD list.
      if (hudIndex < 0 || hudIndex >= _bossDiceHudController.Container.Dices.Count)
        return;

      // 서버와 동일한 로직 실행
      _bossDiceHudController.Container.Dices[hudIndex].DiceHud
        .StartConfirmationTimer(confirmTime, skillTimerDuration, initialProgress)
        .Forget();
    }

    /// <summary>
    /// 확정 취소 요청 (서버 -> 모든 클라이언트)
    /// </summary>
    [ClientRpc]
    private void RpcCancelConfirmation(int hudIndex, bool playCancelEffect)
    {
      if (_bossDiceHudController?.Container == null)
        return;

      if (hudIndex < 0 || hudIndex >= _bossDiceHudController.Container.Dices.Count)
        return;

      _bossDiceHudController.Container.Dices[hudIndex].DiceHud.CancelConfirmation(playCancelEffect);
    }
    #endregion
  }
}
