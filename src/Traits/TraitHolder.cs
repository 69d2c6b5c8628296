/*
 * Keeps one player's traits in three TraitGroups (temporary, permanent and cursed), each stored in
 * an array slot indexed by casting its TraitType. Server-side calls such as AddTrait, RemoveTrait,
 * UpdateTrait and ReplaceTrait apply nothing themselves; they hand the change to TraitManager's
 * RPC methods. The *Local methods edit the groups directly, and they also handle duplicate rules,
 * logging and statistics. When a permanent trait is picked again, its level rises, and past level
 * 1 an evolution starts: the server draws up to three offers, every client plays the shuffle
 * animation, and the server swaps the trait for one of the offers. Activation and deactivation
 * requests are queued and flushed once per frame through commands that the server relays to every
 * client. A client that starts late asks the server for a snapshot of all traits.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using CyvaVan.Data;
using CyvaVan.GameLog;
using MemoryPack;
using Mirror;
using UnityEngine;
using ZLinq;

using Random = UnityEngine.Random;

namespace Traits
{
    public class TraitHolder : NetworkBehaviour
    {
        /// <summary>
        /// IsCanEvolution allows another level only while a permanent trait's level is below this
        /// value.
        /// </summary>
        public const int UpgradeCount = 2;

        /// <summary>
        /// Sized by the highest enum value plus one, so every TraitType cast to int is a valid
        /// index. The slots stay null until Awake fills them.
        /// </summary>
        public readonly TraitGroup[] TraitGroups = new TraitGroup[(int)TraitType.Cursed + 1]; // the three groups Awake makes

        /// <summary>
        /// PlayShuffleAnimationAsync calls every handler with the trait being evolved and the
        /// offered trait data, and awaits them all together before the server replaces the trait.
        /// Because this is a set, a delegate registered twice still runs only once.
        /// </summary>
        public readonly HashSet<Func<Trait, Data.Traits.Trait[], UniTask>> OnShuffleAnimation = new();
        /// <summary>
        /// Holds the ids of permanent traits that are in the middle of evolving. Ids are added when
        /// a level-up starts or the shuffle RPC arrives, and removed when the trait is replaced or
        /// the shuffle ends. Adding an id that is already present changes nothing.
        /// </summary>
        public readonly HashSet<string> UpgradingTraitIds = new();
        /// <summary>
        /// Stores at most one pending timed deactivation per trait. A newer timed activation of the
        /// same trait cancels and replaces the stored entry.
        /// </summary>
        private readonly Dictionary<Trait, CancellationTokenSource> _deactivateTokenSources = new();

        public int GetTraitCount(TraitType type) => TraitGroups[(int) type].Traits.Count;
        /// <summary>
        /// Caps the permanent group. It starts at 1 and changes only through SetMaxTraitCount,
        /// which also pushes the new cap into the group.
        /// </summary>
        public int MaxTraitCount { get; private set; } = 1;

        public Player Player { get; private set; }
        /// <summary>
        /// Passes false for ignoreDisable, so a trait that is held but disabled does not switch
        /// these effects on.
        /// </summary>
        public bool IsBlueLightning => IsHaveTrait("Trait_Thunderbolt", false);
        public bool IsBlueFlame => IsHaveTrait("Trait_BlueFlame", false);
        public bool IsToxicPoison => IsHaveTrait("Trait_Toxic", false);

        /// <summary>
        /// A DarkTrait counts once its mission is complete. Any other permanent trait counts once
        /// its level reaches 1, which takes at least one duplicate pickup.
        /// </summary>
        public ZLinq.ValueEnumerable<ZLinq.Linq.ListWhere<Trait>, Trait> EvolvableTraits
            => PermanentTraits.Where(x =>
            {
                if (x is DarkTrait darkTrait) 
                    return darkTrait.IsMissionComplete.Value;
                return x.Level.Value >= 1; 
            });

        /// <summary>
        /// Maps each trait to its isLasting flag for this frame. TriggerActivateTrait uses TryAdd,
        /// so the first request in a frame fixes the flag and later ones are ignored until
        /// LateUpdate sends and clears the cache.
        /// </summary>
        public Dictionary<Trait, bool> ActivateTraitCache { get; } = new();
        /// <summary>
        /// Traits waiting to be deactivated in this frame's batch. Being a set, it sends a trait
        /// only once even if it is queued several times.
        /// </summary>
        public HashSet<Trait> DeactivateTraitCache { get; } = new();

        public event Action<Trait> OnTraitAddedEvent;
        public event Action<Trait> OnTraitRemovedEvent;
        public event Action<Trait, TraitType> OnTraitUpdated;
        public event Action<Trait, Trait> OnTraitReplacedEvent;
        public event Action<Trait> OnClientTraitActivated;
        public event Action<int> OnMaxTraitCountChanged;

        /// <summary>
        /// Chains all groups in array index order without allocating a list, so every caller that
        /// enumerates it walks all three groups.
        /// </summary>
        public ZLinq.ValueEnumerable<ZLinq.Linq.SelectMany<ZLinq.Linq.FromEnumerable<TraitGroup>, TraitGroup, Trait>, Trait> Traits =>
            TraitGroups.SelectMany(traitGroup => traitGroup.Traits);

        public ZLinq.ValueEnumerable<ZLinq.Linq.FromList<Trait>, Trait>
            TemporaryTraits => TraitGroups[(int) TraitType.Temporary].Traits.AsValueEnumerable();

        public ZLinq.ValueEnumerable<ZLinq.Linq.FromList<Trait>, Trait>
            PermanentTraits => TraitGroups[(int) TraitType.Permanent].Traits.AsValueEnumerable();

        public ZLinq.ValueEnumerable<ZLinq.Linq.FromList<Trait>, Trait>
            CursedTraits => TraitGroups[(int) TraitType.Cursed].Traits.AsValueEnumerable();

        /// <summary>
        /// Looks only at the permanent group. Temporary and cursed traits never make the holder
        /// full.
        /// </summary>
        public bool IsFull => GetTraitCount(TraitType.Permanent) >= MaxTraitCount;
        public int Count => Traits.Count();

        /// <summary>
        /// The capacities are 20 for temporary, the current MaxTraitCount (still 1 at this point)
        /// for permanent, and 1 for cursed. Group add and remove events are forwarded to the
        /// holder's events for the temporary and permanent groups only, so cursed changes raise
        /// neither OnTraitAddedEvent nor OnTraitRemovedEvent.
        /// </summary>
        private void Awake()
        {
            Player = GetComponent<Player>();

            TraitGroups[(int)TraitType.Temporary] = new TraitGroup(this, TraitType.Temporary, 20, true);
            TraitGroups[(int)TraitType.Permanent] = new TraitGroup(this, TraitType.Permanent, MaxTraitCount, false);
            TraitGroups[(int)TraitType.Cursed] = new TraitGroup(this, TraitType.Cursed, 1, true);

            foreach (var traitGroup in TraitGroups)
            {
                // Computed once per group and captured by the lambda below, so each handler knows
                // whether its own group is the permanent one.
                var isPermanent = traitGroup == TraitGroups[(int)TraitType.Permanent];
                
                if (traitGroup != TraitGroups[(int)TraitType.Cursed])
                {
                    traitGroup.OnTraitAdded += trait =>
                    {
                        OnTraitAddedEvent?.Invoke(trait);
                        // The tutorial step completes only on the owning client, for a permanent
                        // trait, and never for "Trait_Ready".
                        if (isPermanent && isLocalPlayer && trait.Data.Id != "Trait_Ready")
                        {
                            TutorialActionTracker.MarkCompleted(TutorialAction.GetTrait);
                        }
                    };
                    traitGroup.OnTraitRemoved += trait => { OnTraitRemovedEvent?.Invoke(trait); };
                }
            }

            // Death disables traits that cannot be used while dead, and a revive re-enables them.
            // Both handlers pass Player as the source of the disable.
            Player.OnClientDeadEvent += OnPlayerDead;
            Player.OnPlayerInitialized += OnPlayerInitialized;
        }

        /// <summary>
        /// Called on death. Each trait whose data forbids use while dead gets a disable keyed to
        /// Player, which OnPlayerInitialized removes again on revive.
        /// </summary>
        private void OnPlayerDead(AttackEvent attackEvent)
        {
            foreach (var trait in Traits)
            {
                if (!trait.Data.CanUseOnDead) trait.IsDisabled.Active(Player);
            }
        }

        private void OnPlayerInitialized(Player player, bool isRevive)
        {
            // The first initialization has nothing to undo. Only a revive lifts the death
            // disables.
            if (!isRevive) return;

            foreach (var trait in Traits)
            {
                if (!trait.Data.CanUseOnDead) trait.IsDisabled.DeActive(Player);
            }
        }


        /// <summary>
        /// The sync request waits until the player object has finished initializing and the client
        /// connection is ready. If the object is destroyed during the second wait, the cancellation
        /// is caught and no request is sent.
        /// </summary>
        public override async void OnStartClient()
        {
            base.OnStartClient();
            try
            {
                await Player.PlayerObjectController.WaitForInitializeAsync();
                await UniTask.WaitUntil(() => NetworkClient.ready, PlayerLoopTiming.Update, destroyCancellationToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            CmdRequestSync();
        }

        #region [Sync Trait]

        /// <summary>
        /// Does not require authority, so any client can call it for this player. The reply goes
        /// only to the connection that asked.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdRequestSync(NetworkConnectionToClient sender = null)
        {
            // Builds three arrays that share one index. For example, with two traits, entry 0 of
            // the netId, type and level arrays all describe the first trait.
            var traits = Traits.ToArray();
            var traitTypes = new TraitType[traits.Length];
            var levels = new int[traits.Length];
            for (// 트레잇 타입과 레벨 데이터를 트레잇 이니셜라이저와 일치시킵니다.
                var index = 0;
                index < traits.Length;
                index++)
            {
                traitTypes[index] = traits[index].TraitType;
                levels[index] = traits[index].Level.Value;
            }

            // Sends TraitInitializer netIds rather than traits, because the client rebuilds each
            // trait from its spawned initializer object.
            TargetSyncTraits(sender, traits.Select(x => x.TraitInitializer.netId).ToArray(), traitTypes, levels);
        }

        /// <summary>
        /// Applies the snapshot straight to the groups, bypassing AddTraitLocal, so it does not
        /// level up duplicates, write log entries or collect statistics.
        /// </summary>
        [TargetRpc]
        private async void TargetSyncTraits(NetworkConnectionToClient _, uint[] traitInitializerIds, TraitType[] traitTypes, int[] levels)
        {
            // 트레이트 이니셜라이저가 모두 준비될 때까지 기다립니다.
            await UniTask.WaitUntil(() => traitInitializerIds.All(x => NetworkClient.spawned.ContainsKey(x)));
            
            // The wait above makes sure every id is in NetworkClient.spawned, so this lookup finds
            // each object. The Trait it returns may still be null, and the loop skips those.
            var traitArray = traitInitializerIds.Select(x => NetworkClient.spawned[x].GetComponent<TraitInitializer>().Trait).ToArray();
            for (var index = 0; index < traitArray.Length; index++)
            {
                var trait = traitArray[index];
                var type = traitTypes[index];
                if (!trait) continue;
                trait.Level.Value = levels[index];
                trait.TraitType = type;
                trait.SetOwner(Player);
                TraitGroups[(int) type].AddTrait(trait);
            }
        }

        /// <summary>
        /// Adds to the value each client already holds rather than sending an absolute value. For
        /// example, a cap of 1 with count 2 becomes 3.
        /// </summary>
        [ClientRpc]
        public void RpcAddTraitSlot(int count)
        {
            SetMaxTraitCount(MaxTraitCount + count);
        }

        /// <summary>
        /// Sets the field first, then the group's cap, and only then raises the event, so listeners
        /// read the new cap.
        /// </summary>
        public void SetMaxTraitCount(int count)
        {
            MaxTraitCount = count;
            TraitGroups[(int) TraitType.Permanent].SetMaxTraitCount(MaxTraitCount);
            OnMaxTraitCountChanged?.Invoke(MaxTraitCount);
        }

        [ClientRpc]
        public void RpcSetMaxTraitCount(int count) => SetMaxTraitCount(count);

        #endregion

        #region [Add / Remove Trait]

        /// <summary>
        /// Mirror's Server attribute keeps this from running on a client that has no server.
        /// </summary>
        [Server]
        public void AddTrait(Trait trait)
        {
            AddTraitInternal(trait);
        }

        [Server]
        public void AddTraitWithOverlay(Trait trait)
        {
            // Sends the overlay before the add, so the owning client sees the popup no matter how
            // the add turns out.
            TargetTraitOverlay(trait.Data.Id);
            AddTrait(trait);
        }

        /// <summary>
        /// Without a connection argument, Mirror sends this to the client that owns this object.
        /// The local-player check is a second guard on the receiving side.
        /// </summary>
        [TargetRpc]
        private void TargetTraitOverlay(string dataId)
        {
            if (!Player.isLocalPlayer) return;
            var trait = Database.Search<Data.Traits.Trait>(dataId);
            MonoSingleton<OverlayTraitView>.Instance.ShowTrait(trait, TimeSpan.FromSeconds(2));
        }

        /// <summary>
        /// If no TraitManager exists, the add is dropped without any message.
        /// </summary>
        private void AddTraitInternal(Trait trait)
        {
            if (TraitManager.IsExist)
            {
                TraitManager.Instance.RpcAddTrait(this, trait, trait.TraitType);
            }
        }

        [Server]
        public void RemoveTrait(Trait trait)
        {
            if (TraitManager.IsExist)
            {
                TraitManager.Instance.RpcRemoveTrait(this, trait, trait.TraitType);
            }
        }

        /// <summary>
        /// Hands TraitManager the trait's initializer rather than the trait itself.
        /// </summary>
        [Server]
        public void UpdateTrait(Trait trait, TraitType type)
        {
            if (TraitManager.IsExist)
            {
                TraitManager.Instance.RpcUpdateTrait2(this, trait.TraitInitializer, type);
            }
        }

        /// <summary>
        /// Sends one remove RPC per trait in every group, reading each trait's own TraitType.
        /// </summary>
        [Server]
        public void RemoveAllTrait()
        {
            foreach (var traitGroup in TraitGroups)
            {
                foreach (var trait in traitGroup.Traits)
                {
                    RemoveTrait(trait);
                }
            }
        }

        /// <summary>
        /// Each list is copied with ToArray because RemoveTraitLocal removes from that same group
        /// while the loop is still running over it.
        /// </summary>
        public void RemoveAllTraitLocal()
        {
            foreach (var traitGroup in TraitGroups)
            {
                foreach (var trait in traitGroup.Traits.ToArray())
                {
                    RemoveTraitLocal(trait, trait.TraitType);
                }
            }
        }

        /// <summary>
        /// Applies an add on this machine. It disables a temporary copy of a trait already held as
        /// permanent, disables the trait if the player is dead, and turns a duplicate permanent
        /// trait into a level-up instead of a second entry. Otherwise it adds the trait to its
        /// group, then writes the log and statistics.
        /// </summary>
        public void AddTraitLocal(Trait trait)
        {
            if (trait.TraitType == TraitType.Temporary)
            {
                // 같은 영구 트레잇이 이미 존재하면 임시 트레잇을 비활성화 시킵니다.
                if (PermanentTraits.FirstOrDefault(x => x.Data.Id == trait.Data.Id))
                {
                    // Uses the holder as the source of the disable. RemoveTraitLocal lifts it with
                    // the same source when the permanent twin is removed.
                    trait.IsDisabled.Active(this);
                }
            }
            
            if (Player.IsDead && !trait.Data.CanUseOnDead)
            {
                trait.IsDisabled.Active(Player);
            }

            // The lookup runs for every add, but only a permanent trait uses the result. A
            // temporary trait with the same id is always added as its own entry.
            var sameTrait = PermanentTraits.FirstOrDefault(x => x.Data.Id == trait.Data.Id);
            if (sameTrait && trait.TraitType == TraitType.Permanent)
            {
                // 레벨업 처리
                if (TryUpgrade(trait, sameTrait)) return;
            }

            trait.SetOwner(Player);
            TraitGroups[(int) trait.TraitType].AddTrait(trait);
            
            // Instant 트레이트는 로그 표시하지 않음
            if (trait.Data.Rank != Data.Rank.Instant)
            {
                // 획득 처리
                GameLogger.LogLocal(
                    new FindTraitLog
                    {
                        PlayerId = Player.PlayerObjectController.PlayerId,
                        Color = GetTraitColorByRank(trait),
                        TraitName = trait.Data.NameId
                    });
            }
            
            // 통계 수집: 트레이트 획득
            if (NetworkServer.active)
            {
                // Statistics are collected only where a server runs, so a host records an add once
                // while remote clients record nothing.
                StatisticCollector.Collect("traitAdded", new { PlayerId = Player.PlayerObjectController.PlayerId, TraitId = trait.Data.Id, TraitType = trait.TraitType.ToString() });
            }
        }

        /// <summary>
        /// Returns false only for Dark rank, which makes AddTraitLocal add the duplicate as a
        /// separate entry. Every other rank raises the held trait's level and returns true, so the
        /// incoming trait is never added.
        /// </summary>
        private bool TryUpgrade(Trait trait, Trait sameTrait)
        {
            // Dark 트레이트는 진화 시스템에서 제외
            if (trait.Data.Rank == Data.Rank.Dark)
            {
                return false;
            }

            // For example, a held trait at level 0 becomes level 1, which takes the branch below;
            // at level 1 it becomes level 2, which starts an evolution.
            var upgradedLevel = sameTrait.Level.Value + 1;
            
            if (trait.TraitType == TraitType.Permanent)
            {
                sameTrait.Level.Value = upgradedLevel;
                GameEvent.Invoke(new InGameEvent.Player.TraitAddedEvent(Player, trait));

                // 통계 수집: 트레이트 레벨업
                if (NetworkServer.active)
                {
                    StatisticCollector.Collect("traitLevelUp", new { PlayerId = Player.PlayerObjectController.PlayerId, TraitId = sameTrait.Data.Id, Level = upgradedLevel, IsEvolvable = sameTrait.Level.Value >= 1 });
                }

                if (sameTrait.Level.Value == 1)
                {
                    // On reaching level 1, only a king player on the server marks the trait as
                    // upgrading and hands it to EvolutionHolder.Select. Everyone else just keeps
                    // the new level.
                    if (Player.IsKing && NetworkServer.active)
                    {
                        UpgradingTraitIds.Add(sameTrait.Data.Id);
                        EvolutionHolder.Instance.Select(sameTrait);
                    }

                    return true;
                }

                if (sameTrait.Level.Value > 1)
                {
                    UpgradingTraitIds.Add(sameTrait.Data.Id);
                    if (NetworkServer.active)
                    {
                        // Looks the offers up by the trait's data entry in the database and sends
                        // only their ids, so every client resolves the same data locally.
                        var targetTrait = Database.Search<Data.Traits.Trait>(sameTrait.Data.Id);
                        var traitsToOffer = GetTraitsForEvolution(targetTrait).Select(x => x.Id).ToArray();
                        RpcPlayShuffleAnimation(sameTrait.Data.Id, traitsToOffer);
                    }

                    return true;
                }
            }

            return true;
        }

        /// <summary>
        /// Runs on every client, and also on the host, without awaiting the animation.
        /// </summary>
        [ClientRpc]
        private void RpcPlayShuffleAnimation(string traitId, string[] traitIds) => PlayShuffleAnimationAsync(traitId, traitIds).Forget();

        /// <summary>
        /// Each client marks the id as upgrading, resolves the offered data and plays any
        /// registered animations. After that, the server alone picks the result and replaces the
        /// trait. With no handlers registered, the server replaces the trait right away.
        /// </summary>
        private async UniTaskVoid PlayShuffleAnimationAsync(string traitId, string[] traitIds)
        {
            // 트레이트 진화 수행
            UpgradingTraitIds.Add(traitId);
            var traitsToOffer = traitIds.Select(id => Database.Search<Data.Traits.Trait>(id)).ToArray();
            var targetTrait = PermanentTraits.FirstOrDefault(x => x.Data.Id == traitId);

            if (OnShuffleAnimation.Count > 0)
            {
                // 애니메이션 수행해야 할 경우
                if (targetTrait != null)
                {
                    // All handlers run at the same time. The replacement below waits until the
                    // slowest one finishes.
                    await UniTask.WhenAll(OnShuffleAnimation.Select(action => action(targetTrait, traitsToOffer)).ToArray());
                    // OnShuffleAnimation에서 슬롯을 초기화 할 경우 targetTrait를 다시 찾아야 합니다.
                }
            }
            
            // Clients only animate. The choice and the replacement happen only where a server is
            // active.
            if (NetworkServer.active && traitsToOffer.Length > 0)
            {
                // Takes the last offer that is not already held, ignoring disable state.
                // GetTraitsForEvolution adds its offers rank by rank, from the first rank tried
                // down, so the last unheld offer comes from the lowest rank it reached.
                var trait =
                    Array.FindLast(traitsToOffer, x => !IsHaveTrait(x.Id, true));
                // If every offer is already held, the method returns here and skips the id removal
                // at the end.
                if (trait == null) return;

                var evolveedTrait = TraitManager.CreateTrait(trait);
                evolveedTrait.TraitType = TraitType.Permanent;

                // Searched again because an animation handler may have rebuilt the slots while it
                // was awaited.
                targetTrait = PermanentTraits.FirstOrDefault(x => x.Data.Id == traitId);
                if (targetTrait)
                {
                    ReplaceTrait(targetTrait, evolveedTrait);
                }
            }
            
            UpgradingTraitIds.Remove(traitId);
        }

        /// <summary>
        /// Collects up to three distinct traits that are enabled and not held, walking ranks in the
        /// order GetRanksToTry gives and shuffling within each rank. For example, for a Common
        /// trait with one eligible Epic and five eligible Commons, the result is that Epic plus two
        /// random Commons. A small pool can return fewer than three traits, or none.
        /// </summary>
        private Data.Traits.Trait[] GetTraitsForEvolution(Data.Traits.Trait currentTraitData)
        {
            var traitList = new List<Data.Traits.Trait>();

            // 우선순위 순서대로 탐색 (현재 등급 -> 하위 등급 순)
            var ranksToTry = GetRanksToTry(currentTraitData.Rank);

            // Passing true for ignoreDisable means a trait held but disabled is also kept out of
            // the offers.
            var overallList =
                CyvaVan.Data.Database.GetAll<Data.Traits.Trait>().Where(x => x.IsEnabled && !IsHaveTrait(x.Id, true)).ToList();

            foreach (var tryRank in ranksToTry)
            {
                var list = overallList.Where(x => x.Rank == tryRank).ToList();

                list.Shuffle();

                foreach (var trait in list)
                {
                    if (traitList.Count >= 3)
                        break;

                    if (!traitList.Contains(trait))
                        traitList.Add(trait);
                }

                // 트레잇 갯수를 채웠다면 여기서 마무리
                if (traitList.Count >= 3) break;
            }

            return traitList.ToArray();
        }

        /// <summary>
        /// Common tries Epic and then Common. Epic and Legendary both try Legendary, Epic and
        /// Common. King tries all four ranks. Any other rank offers only its own rank.
        /// </summary>
        private Data.Rank[] GetRanksToTry(Data.Rank currentRank)
        {
            return currentRank switch
            {
                Data.Rank.Common => new[]
                    { Data.Rank.Epic, Data.Rank.Common },
                Data.Rank.Epic => new[]
                {
                    Data.Rank.Legendary, Data.Rank.Epic, Data.Rank.Common
                },
                Data.Rank.Legendary => new[]
                {
                    Data.Rank.Legendary, Data.Rank.Epic, Data.Rank.Common
                },
                Data.Rank.King => new[]
                {
                    Data.Rank.King, Data.Rank.Legendary, Data.Rank.Epic,
                    Data.Rank.Common
                },
                _ => new[] { currentRank }
            };
        }

        /// <summary>
        /// Works like AddTraitLocal but inserts at a given index. It does no duplicate-permanent
        /// check and no level-up, so the trait always becomes its own entry at that position.
        /// </summary>
        public void AddTraitLocalAt(int index, Trait trait)
        {
            if (Player.IsDead && !trait.Data.CanUseOnDead)
            {
                trait.IsDisabled.Active(Player);
            }
            
            trait.SetOwner(Player);
            TraitGroups[(int) trait.TraitType].InsertTrait(index, trait);
            
            // Instant 트레이트는 로그 표시하지 않음
            if (trait.Data.Rank != Data.Rank.Instant)
            {
                // 획득 처리
                GameLogger.LogLocal(
                    new FindTraitLog
                    {
                        PlayerId = Player.PlayerObjectController.PlayerId,
                        Color = GetTraitColorByRank(trait),
                        TraitName = trait.Data.NameId
                    });
            }
            
            // 통계 수집: 트레이트 획득
            if (NetworkServer.active)
            {
                StatisticCollector.Collect("traitAdded", new { PlayerId = Player.PlayerObjectController.PlayerId, TraitId = trait.Data.Id, TraitType = trait.TraitType.ToString() });
            }
        }
        
        /// <summary>
        /// Sends the insert through TraitManager with the target index. Nothing happens if no
        /// TraitManager exists.
        /// </summary>
        private void InsertTraitAt(Trait trait, int index)
        {
            if (TraitManager.IsExist)
            {
                TraitManager.Instance.RpcInsertTraitAt(this, trait, trait.TraitType, index);
            }
        }
        /// <summary>
        /// 영역,경험치 트레이트 등에서 진화할 경우 같은 트레이트 값을 교체하기 때문에 예외처리 코드가 추가되었습니다.
        /// </summary>
        private bool TryUpgradeReplacementTrait(Trait oldTrait, Trait newTrait)
        {
            // Handles the case where the evolution result is a trait the player already holds as a
            // different permanent entry. Instead of inserting at the old slot, it removes the old
            // trait and sends an ordinary add, so the add arrives for an id already held.
            if (oldTrait.TraitType != TraitType.Permanent || newTrait.TraitType != TraitType.Permanent)
                return false;

            var existingTargetTrait =
                PermanentTraits.FirstOrDefault(x => x != oldTrait && x.Data.Id == newTrait.Data.Id);

            if (existingTargetTrait == null)
                return false;

            RemoveTrait(oldTrait);
            AddTrait(newTrait);

            // The evolution counts as finished here, so the old id leaves the upgrading set.
            UpgradingTraitIds.Remove(oldTrait.Data.Id);

            if (NetworkServer.active)
            {
                // On the server, the new trait's initializer goes back to the network pool right
                // after the add request is sent.
                NetworkPoolManager.Release(newTrait.TraitInitializer);
            }

            
            TargetMarkEvolveTutorial(connectionToClient);
            
            return true;
        }
        
        /// <summary>
        /// Puts the new trait in the old trait's slot. The index is read before the removal is
        /// sent, and the new trait takes the old trait's TraitType. For example, an old trait at
        /// position 2 of the permanent group makes the new one insert at position 2.
        /// </summary>
        public void ReplaceTrait(Trait oldTrait, Trait newTrait)
        {
            if (TryUpgradeReplacementTrait(oldTrait, newTrait)) return;

            var index = TraitGroups[(int) oldTrait.TraitType].Traits.IndexOf(oldTrait);
            RemoveTrait(oldTrait);

            newTrait.TraitType = oldTrait.TraitType;
            InsertTraitAt(newTrait, index);
            UpgradingTraitIds.Remove(oldTrait.Data.Id);
            
            // The tutorial RPC is sent only when this object has a client connection.
            if (connectionToClient != null)
            {
                TargetMarkEvolveTutorial(connectionToClient);
            }
            
            OnTraitReplacedEvent?.Invoke(oldTrait, newTrait);
        }

        /// <summary>
        /// With the connection passed in, Mirror delivers this only to that client.
        /// </summary>
        [TargetRpc]
        private void TargetMarkEvolveTutorial(NetworkConnectionToClient conn)
        {
            TutorialActionTracker.MarkCompleted(TutorialAction.EvolveTrait);
        }
        
        /// <summary>
        /// Returns false if the trait is null or destroyed, if its type is not the group being
        /// removed from, or if the group did not hold it. After a removal it re-enables the
        /// duplicate that AddTraitLocal disabled with the holder as source.
        /// </summary>
        public bool RemoveTraitLocal(Trait trait, TraitType type)
        {
            if (!trait) return false;
            if (trait.TraitType != type) return false;

            trait.TraitType = type;
            if (!TraitGroups[(int) type].RemoveTrait(trait)) return false;

            // 통계 수집: 트레이트 삭제
            if (NetworkServer.active)
            {
                StatisticCollector.Collect("traitRemoved", new { PlayerId = Player.PlayerObjectController.PlayerId, TraitId = trait.Data.Id, TraitType = type.ToString() });
            }

            if (type == TraitType.Temporary)
            {
                var permanentTrait =
                    PermanentTraits.FirstOrDefault(x => x.Data.Id == trait.Data.Id);
                if (permanentTrait)
                {
                    // The temporary copy being removed loses the holder-sourced disable it got
                    // when its permanent twin existed, so it does not stay disabled after it
                    // leaves the group.
                    trait.IsDisabled.DeActive(this);
                }
            }
            else if (type == TraitType.Permanent)
            {
                var duplicateTrait =
                    TemporaryTraits.FirstOrDefault(x => x.Data.Id == trait.Data.Id);
                if (duplicateTrait != null)
                {
                    // With the permanent twin gone, a temporary trait with the same id no longer
                    // needs to stay disabled.
                    duplicateTrait.IsDisabled.DeActive(this);
                }
            }

            return true;
        }

        /// <summary>
        /// If a permanent trait with the same id is held and can level up, that trait's level rises
        /// and the incoming trait is dropped. Otherwise the trait moves from its current group into
        /// the group for type.
        /// </summary>
        public void UpdateTraitLocal(Trait trait, TraitType type)
        {
            var permanentTrait =
                PermanentTraits.FirstOrDefault(x => x.Data.Id == trait.Data.Id);

            if (permanentTrait && UpgradeTrait(permanentTrait))
            {
                // 통계 수집: 중복 획득
                if (NetworkServer.active)
                {
                    StatisticCollector.Collect("traitEvolved", new { PlayerId = Player.PlayerObjectController.PlayerId, TraitId = trait.Data.Id, FromType = trait.TraitType.ToString(), ToType = type.ToString(), Level = permanentTrait.Level.Value });
                }

                RemoveTraitLocal(trait, trait.TraitType);
            }
            else
            {
                // The group removal is called with true, and the holder raises OnTraitRemovedEvent
                // itself before moving the trait.
                TraitGroups[(int) trait.TraitType].RemoveTrait(trait, true);
                OnTraitRemovedEvent?.Invoke(trait);

                trait.TraitType = type;
                TraitGroups[(int) type].AddTrait(trait, true);

                // Clears the Player-sourced disable and then sets it again only if the player is
                // dead, so the dead rule still holds after the move.
                trait.IsDisabled.DeActive(this.Player);
                if (Player.IsDead && !trait.Data.CanUseOnDead) trait.IsDisabled.Active(Player);

                // 영구 트레이트 진화로 얻는 트레이트는 로그 표시
                if (type == TraitType.Permanent && trait.Data.Rank == Data.Rank.Instant)
                {
                    GameLogger.LogLocal(
                        new EarnTraitLog
                        {
                            PlayerId = Player.PlayerObjectController.PlayerId,
                            Color = GetTraitColor(trait),
                            TraitName = trait.Data.NameId
                        });
                }

                // 통계 수집: 트레이트 고도화
                if (NetworkServer.active)
                {
                    StatisticCollector.Collect("traitEvolved", new { PlayerId = Player.PlayerObjectController.PlayerId, TraitId = trait.Data.Id, FromType = trait.TraitType.ToString(), ToType = type.ToString(), Level = 0 });
                }

                OnTraitUpdated?.Invoke(trait, type);
            }
        }

        /// <summary>
        /// Works like TryUpgrade but raises the level of the trait passed in. Returning false for
        /// Dark rank sends UpdateTraitLocal down the move path instead.
        /// </summary>
        private bool UpgradeTrait(Trait trait)
        {
            // Dark 트레이트는 업그레이드 불가
            if (trait.Data.Rank == Data.Rank.Dark)
            {
                return false;
            }

            trait.Level.Value++;
            GameEvent.Invoke(new InGameEvent.Player.TraitAddedEvent(Player, trait));

            // 통계 수집: 트레이트 진화 (중복 획득을 통한 업그레이드)
            if (NetworkServer.active)
            {
                StatisticCollector.Collect("traitEvolved", new { PlayerId = Player.PlayerObjectController.PlayerId, TraitId = trait.Data.Id, FromType = trait.TraitType.ToString(), ToType = trait.TraitType.ToString(), Level = trait.Level.Value });
            }

            // Level 1 only starts an evolution for a king player on the server. Level 2 or higher
            // always marks the trait as upgrading and, on the server, sends the shuffle with up to
            // three offers.
            if (trait.Level.Value == 1)
            {
                if (Player.IsKing && NetworkServer.active)
                {
                    UpgradingTraitIds.Add(trait.Data.Id);
                    EvolutionHolder.Instance.Select(trait);
                }

                return true;
            }

            if (trait.Level.Value > 1)
            {
                UpgradingTraitIds.Add(trait.Data.Id);
                if (NetworkServer.active)
                {
                    var targetTrait = Database.Search<Data.Traits.Trait>(trait.Data.Id);
                    var traitsToOffer = GetTraitsForEvolution(targetTrait).Select(x => x.Id).ToArray();
                    RpcPlayShuffleAnimation(trait.Data.Id, traitsToOffer);
                }

                return true;
            }

            return true;
        }

        /// <summary>
        /// Chooses between just two colors, one for Dark rank and one for every other rank. It is
        /// used only for the evolution log.
        /// </summary>
        private static string GetTraitColor(Trait trait)
            => trait.Data.Rank == Data.Rank.Dark ? "#7BE4B6" : "#FFFEE6";

        /// <summary>
        /// Dark is checked before the switch. Any rank not listed gets the same color as Common.
        /// </summary>
        private static string GetTraitColorByRank(Trait trait)
        {
            if (trait.Data.Rank == Data.Rank.Dark)
                return "#7BE4B6";

            return trait.Data.Rank switch
            {
                Data.Rank.Common => "#FFFEE6",
                Data.Rank.Epic => "#71b6d0",
                Data.Rank.Legendary => "#FCFF00",
                Data.Rank.King => "#875551",
                _ => "#FFFEE6"
            };
        }

        /// <summary>
        /// With ignoreDisable true, any group that holds the id gives true. With false, each
        /// group's first match must not be disabled. For example, a disabled temporary copy
        /// together with an enabled permanent one still gives true, because the loop goes on to the
        /// next group.
        /// </summary>
        public bool IsHaveTrait(string id, bool ignoreDisable = true)
        {
            foreach (var traitGroup in TraitGroups)
            {
                if (!traitGroup.IsExist(id)) continue;
                var trait = traitGroup.Traits.First(x => x.Data.Id == id);

                if (ignoreDisable || trait != null && !trait.IsDisabled)
                    return true;
            }

            return false;
        }

        #endregion

        #region [Condition]

        /// <summary>
        /// Works only for a trait owned by this holder. It calls the trait's Remove, clears the
        /// owner, lifts the holder-sourced disable and raises the removed event. It does not take
        /// the trait out of its TraitGroup list.
        /// </summary>
        public void TriggerRemoveTrait(Trait trait)
        {
            if (trait.Owner != this) return;
            trait.Remove();
            trait.SetOwner(null);
            trait.IsDisabled.DeActive(this);
            OnTraitRemovedEvent?.Invoke(trait);
        }

        /// <summary>
        /// Ignores traits owned by someone else. The request is queued and sent in LateUpdate
        /// together with the rest of this frame's activations.
        /// </summary>
        public void TriggerActivateTrait(Trait trait, bool isLasting = false)
        {
            if (trait.Owner != this) return;
            ActivateTraitCache.TryAdd(trait, isLasting);
        }

        /// <summary>
        /// Activates the trait as lasting and queues a deactivation after deactivateDelay seconds.
        /// Calling it again for the same trait cancels the earlier timer, so the countdown starts
        /// over from the latest call.
        /// </summary>
        public async UniTaskVoid TriggerActivateTrait(Trait trait, float deactivateDelay)
        {
            if (_deactivateTokenSources.TryGetValue(trait, out var previous))
            {
                previous.Cancel();
                previous.Dispose();
            }
            // Linked to destroyCancellationToken, so destroying the holder also stops the wait.
            var cancelTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
            _deactivateTokenSources[trait] = cancelTokenSource;
            
            TriggerActivateTrait(trait, true);

            await UniTask.Delay(TimeSpan.FromSeconds(deactivateDelay), cancellationToken: cancelTokenSource.Token);

            if (cancelTokenSource.IsCancellationRequested)
            {
                return;
            }

            // A later activation of the trait would have cancelled this wait, so the entry is still
            // this one.
            _deactivateTokenSources.Remove(trait);
            cancelTokenSource.Dispose();

            // The trait may have been destroyed during the delay. Unity's null check catches that.
            if (!trait)
            {
                return;
            }
            
            // Skips the deactivation if something else already turned the trait off during the
            // delay.
            if (trait.IsActive.Value)
            {
                DeactivateTraitCache.Add(trait);
            }
        }

        /// <summary>
        /// Sends at most one activate command and one deactivate command per frame. The key and
        /// value arrays come from the same unchanged dictionary, so index i of both arrays belongs
        /// to the same trait.
        /// </summary>
        private void LateUpdate()
        {
            if (ActivateTraitCache.Count > 0)
            {
                CmdActivateTrait(ActivateTraitCache.Keys.ToArray(), ActivateTraitCache.Values.ToArray());
                ActivateTraitCache.Clear();
            }

            if (DeactivateTraitCache.Count > 0)
            {
                CmdDeactivateTrait(DeactivateTraitCache.ToArray<Trait>());
                DeactivateTraitCache.Clear();
            }
        }

        /// <summary>
        /// Does not require authority, so any client can send it. It rejects arrays that are null
        /// or of different lengths. Destroyed traits and traits without an initializer are dropped
        /// together with their flags, so the pairs stay aligned.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdActivateTrait(Trait[] traitArray, bool[] isLastingArray)
        {
            if (traitArray == null || isLastingArray == null || traitArray.Length != isLastingArray.Length) return;

            var initializers = new List<TraitInitializer>(traitArray.Length);
            var lastings = new List<bool>(traitArray.Length);
            // For example, traits [A, destroyed, C] with flags [true, false, false] become [A's
            // initializer, C's initializer] with [true, false].
            for (var index = 0; index < traitArray.Length; index++)
            {
                var trait = traitArray[index];
                if (!trait || trait.TraitInitializer == null) continue;
                initializers.Add(trait.TraitInitializer);
                lastings.Add(isLastingArray[index]);
            }

            if (initializers.Count == 0) return;

            RpcActivateTrait(initializers.ToArray(), lastings.ToArray());
        }

        /// <summary>
        /// Each client handles the entries one after another and waits for each initializer's Trait
        /// to be set, so one trait that has not synced yet holds back all the entries after it.
        /// </summary>
        [ClientRpc]
        private void RpcActivateTrait(TraitInitializer[] traitArray, bool[] isLastingArray)
        {
            if (traitArray == null || isLastingArray == null) return;

            UniTask.Void(async () =>
            {
                for (var index = 0; index < traitArray.Length && index < isLastingArray.Length; index++)
                {
                    // 아직 트레이트가 동기화 되지 않았을 경우
                    var trait = traitArray[index];
                    var isLasting = isLastingArray[index];
                    if (trait == null) continue;
                    
                    // Ends when the initializer has its Trait, or throws cancellation if the
                    // holder is destroyed first.
                    await UniTask.WaitUntil(() => trait.Trait != null,
                        cancellationToken: destroyCancellationToken);
                    
                    if (trait.Trait != null)
                    {
                        trait.Trait.SetActivate(isLasting);
                        OnClientTraitActivated?.Invoke(trait.Trait);                    
                    }
                }
            });
        }
        /// <summary>
        /// Only an active trait is queued. The set keeps repeat calls in the same frame down to a
        /// single entry.
        /// </summary>
        public void TriggerDeactivateTrait(Trait trait)
        {
            if (trait.IsActive.Value)
            {
                DeactivateTraitCache.Add(trait);
            }
        }

        /// <summary>
        /// The server only relays the array to all clients. Null is dropped.
        /// </summary>
        [Command(requiresAuthority = false)]
        private void CmdDeactivateTrait(Trait[] trait)
        {
            if (trait == null) return;
            RpcDeactivateTrait(trait);
        }

        /// <summary>
        /// Skips entries that are null or destroyed by the time the RPC arrives.
        /// </summary>
        [ClientRpc]
        private void RpcDeactivateTrait(Trait[] traitArray)
        {
            if (traitArray == null) return;
            foreach (var trait in traitArray)
            {
                if (trait)
                {
                    trait.SetDeactivate();
                }
            }
        }

        #endregion
        /// <summary>
        /// Draws up to count distinct Dark traits that are enabled and not held, without putting
        /// picked ones back, and creates a Trait instance for each. For example, count 3 with two
        /// candidates returns two traits. A count of 0 or less returns an empty array.
        /// </summary>
        public Trait[] GetRandomNegativeTrait(int count = 1)
        {
            var negativeTraits =
                CyvaVan.Data.Database.GetAll<Data.Traits.Trait>()
                    .Where(x => x.Rank == Data.Rank.Dark && x.IsEnabled)
                    .Where(x => !IsHaveTrait(x.Id, true))
                    .ToArray();

            if (negativeTraits.Length == 0)
            {
                return Array.Empty<Trait>();
            }

            var result = new List<Trait>();
           
            for (var i = 0; i < count; ++i)
            {
                if (negativeTraits.Length == 0) break;

                var randomIndex = Random.Range(0, negativeTraits.Length);
                
                result.Add(TraitManager.CreateTrait(negativeTraits[randomIndex]));

                // ToArray runs before the reassignment, so the filter compares against the picked
                // entry of the old array.
                negativeTraits = negativeTraits
                    .Where(x => x != negativeTraits[randomIndex])
                    .ToArray();
            }

            return result.ToArray();
        }

        /// <summary>
        /// The candidates are every enabled trait in the database that the player does not hold,
        /// counting disabled ones as held.
        /// </summary>
        public Data.Traits.Trait GetRandomTrait()
        {
            return
                CyvaVan.Data.Database.GetAll<Data.Traits.Trait>().Where(x => x.IsEnabled).Where(x => !IsHaveTrait(x.Id, true)).RandomPick();
        }
        /// <summary>
        /// Same pool as above, limited to one rank.
        /// </summary>
        public Data.Traits.Trait GetRandomTrait(Data.Rank rank)
        {
            return
                CyvaVan.Data.Database.GetAll<Data.Traits.Trait>().Where(x => x.IsEnabled).Where(x => !IsHaveTrait(x.Id, true)).Where(x => x.Rank == rank).RandomPick();
        }

        /// <summary>
        /// Same pool as above, limited to either of two ranks.
        /// </summary>
        public Data.Traits.Trait GetRandomTrait(Data.Rank rank1, Data.Rank rank2)
        {
            return
                CyvaVan.Data.Database.GetAll<Data.Traits.Trait>().Where(x => x.IsEnabled).Where(x => !IsHaveTrait(x.Id, true)).Where(x => x.Rank == rank1 || x.Rank == rank2).RandomPick();
        }
        /// <summary>
        /// The last filter keeps only entries whose rank equals tag, so the pool is empty unless
        /// tag equals rank1 or rank2.
        /// </summary>
        public Data.Traits.Trait GetRandomTrait(Data.Rank rank1, Data.Rank rank2, Data.Rank tag)
        {
            return
                CyvaVan.Data.Database.GetAll<Data.Traits.Trait>().Where(x => x.IsEnabled).Where(x => !IsHaveTrait(x.Id, true)).Where(x => x.Rank == rank1 || x.Rank == rank2).Where(x => x.Rank == tag).RandomPick();
        }
        /// <summary>
        /// Makes three weighted draws from tables keyed by the rank's name: one from the
        /// independent table, one from the conditional table, then one more from the independent
        /// table. The later two leave out traits already drawn. Only enabled traits enter a table,
        /// and owned traits are not filtered out. The result has up to three entries, in shuffled
        /// order.
        /// </summary>
        public Data.Traits.Trait[] GetRandomUpgradeTraits(Data.Traits.Trait trait)
        {
            var traits = new List<Data.Traits.Trait>();
            var rank = trait.Rank;
            {
                var independentDictionary =
                    CyvaVan.Data.Database.Search<Data.Traits.IndependentTraitPercent>(rank.ToString()).Percents.Where(x => CyvaVan.Data.Database.Search<Data.Traits.Trait>(x.Key).IsEnabled).ToDictionary(x => x.Key, x => x.Value);
                var independentSum = independentDictionary.Values.Sum();
                // A roulette pick. The loop adds up the weights, and the first entry whose running
                // total is above the roll wins. For example, with weights A = 2 and B = 3, a roll
                // of 3.2 passes A at 2 and picks B at 5.
                var independentRandomValue = Random.Range(0, independentSum);

                float independentCurrentValue = 0;
                foreach (var pair in independentDictionary)
                {
                    independentCurrentValue += pair.Value;
                    if (independentRandomValue < independentCurrentValue)
                    {
                        traits.Add(CyvaVan.Data.Database.Search<Data.Traits.Trait>(pair.Key));
                        break;
                    }
                }
            }
            {
                // Leaves out the trait picked by the first draw, so this draw cannot repeat it.
                var conditionalDictionary =
                    CyvaVan.Data.Database.Search<Data.Traits.ConditionalTraitPercent>(rank.ToString()).Percents.Where(x => CyvaVan.Data.Database.Search<Data.Traits.Trait>(x.Key).IsEnabled).Where(x => !traits.Contains(CyvaVan.Data.Database.Search<Data.Traits.Trait>(x.Key))).ToDictionary(x => x.Key, x => x.Value);
                var conditionalSum = conditionalDictionary.Values.Sum();
                var conditionalRandomValue = Random.Range(0, conditionalSum);

                float conditionalCurrentValue = 0;
                foreach (var pair in conditionalDictionary)
                {
                    conditionalCurrentValue += pair.Value;
                    if (conditionalRandomValue < conditionalCurrentValue)
                    {
                        traits.Add(CyvaVan.Data.Database.Search<Data.Traits.Trait>(pair.Key));
                        break;
                    }
                }
            }
            {
                // The independent table again, this time without traits already picked. If nothing
                // is left, the loop adds nothing.
                var independentDictionary =
                    CyvaVan.Data.Database.Search<Data.Traits.IndependentTraitPercent>(rank.ToString()).Percents.Where(x => CyvaVan.Data.Database.Search<Data.Traits.Trait>(x.Key).IsEnabled).Where(x => !traits.Contains(CyvaVan.Data.Database.Search<Data.Traits.Trait>(x.Key))).ToDictionary(x => x.Key, x => x.Value);;
                var independentSum = independentDictionary.Values.Sum();
                var independentRandomValue = Random.Range(0, independentSum);

                float independentCurrentValue = 0;
                foreach (var pair in independentDictionary)
                {
                    independentCurrentValue += pair.Value;
                    if (independentRandomValue < independentCurrentValue)
                    {
                        traits.Add(CyvaVan.Data.Database.Search<Data.Traits.Trait>(pair.Key));
                        break;
                    }
                }
            }
            // Shuffled so the order does not show which table each pick came from.
            traits.Shuffle();
            return traits.ToArray();
        }
        #region [Conditional Traits]

        public bool CanUpdateCheck(Data.Traits.Trait trait)
        {
            if (IsCanEvolution(trait))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// True only for a held permanent trait that is not a DarkTrait and whose level is below
        /// UpgradeCount. For example, level 1 passes and level 2 does not. The check is by class,
        /// not by the data's rank.
        /// </summary>
        public bool IsCanEvolution(Data.Traits.Trait compareTrait)
        {
            Trait trait = null;
            foreach (var t in PermanentTraits)
            {
                if (t.Data.Id == compareTrait.Id)
                {
                    trait = t;
                    break;
                }
            }

            if (!trait)
            {
                return false;
            }

            if (trait is DarkTrait)
            {
                return false;
            }

            return trait.Level.Value < UpgradeCount;
        }

        /// <summary>
        /// A completed mission makes a DarkTrait count in EvolvableTraits. Any other kind of trait
        /// is ignored.
        /// </summary>
        public void DarkConditionComplete(Trait trait)
        {
            if (trait is DarkTrait darkTrait)
            {
                darkTrait.IsMissionComplete.Value = true;
            }
        }

        /// <summary>
        /// Returns the first trait of type T across the groups, in array order.
        /// </summary>
        public bool TryGetTrait<T>(out T trait) where T : Trait
        {
            trait = Traits.FirstOrDefault(x => x is T) as T;
            return trait != null;
        }

        #endregion
        
        /// <summary>
        /// Only the server starts the drop, and it does not await it.
        /// </summary>
        public void Vomit(Transform mousePos)
        {
            if (NetworkServer.active)
            {
                VomitAsync(mousePos).Forget();
            }
        }
        
        /// <summary>
        /// Drops every permanent trait as a thrown orb item, spacing the drops so the whole run
        /// takes about one second. For example, four traits give 0.25 seconds between drops. With
        /// no traits it just waits 1.5 seconds. Afterwards it clears the Vomit visual state, but if
        /// the holder is destroyed mid-run, the cancelled delay ends the task before that happens.
        /// </summary>
        private async UniTask VomitAsync(Transform mousePos)
        {
            float vomitTime = 1.5f;
            if (PermanentTraits.Count() == 0)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(vomitTime), cancellationToken: destroyCancellationToken);
            }
            else
            {
                vomitTime = 1f / PermanentTraits.Count();
                // Copied first because RemoveTrait below changes the permanent group.
                var traitArray = PermanentTraits.ToArray();          
                foreach (var curTrait in traitArray)
                {
                    //플레이어가 생산 상태일 때는 대기만 함
                    if (Player.State.HasState(PlayerState.Production))  
                    {
                        // In the Production state the trait is neither dropped nor removed. The
                        // loop only waits and moves on, so the player keeps that trait.
                        await UniTask.Delay(TimeSpan.FromSeconds(vomitTime), cancellationToken: destroyCancellationToken);
                    }
                    else
                    {
                        //아이템 생산
                        var trait = Database.Search<Data.Traits.Trait>(curTrait.Data.Id);
                        var itemData = Database.Search<Data.Items.Item>(ItemManager.GetTraitOrb(false, trait.Rank));
                        var item = itemData.Spawn(mousePos.position, Quaternion.identity, 0f, ItemSpawnType.Trait);
                        float steepAngle = Random.Range(-15f, 15f);
                        // Rotates the player's watching direction by a random angle between -15
                        // and 15 degrees, and the orb is thrown to a point 1.5 units along it.
                        Vector3 direction = Quaternion.Euler(0, 0, steepAngle) * Player.Watching.direction;
                        item.ThrowToPoint(mousePos.position + direction * 1.5f, 0.7f, 8, true);
                        item.OnTraitChanged += OnTraitChanged;
                        // The item gets a new trait instance built from the same data entry, while
                        // the held one is removed just after.
                        item.AddTrait(TraitManager.CreateTrait(trait));

                        RemoveTrait(curTrait);
                        await UniTask.Delay(TimeSpan.FromSeconds(vomitTime), cancellationToken: destroyCancellationToken);
                    }
                }
            }
            Player.PlayerObjectController.VisualController.RemoveVisualState(VisualState.Vomit);
        }

        /// <summary>
        /// A one-time handler: it turns on the item's trait preview and icon on the first change,
        /// then unsubscribes so later changes do not call it.
        /// </summary>
        private void OnTraitChanged(object sender, ItemEventArgs e)
        {
            var item = e.Item;
            item.SetTraitPreviewActive(true);
            item.SetTraitPreviewIcon();
            item.OnTraitChanged -= OnTraitChanged;
        }
    }
}
