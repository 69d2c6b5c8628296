/*
 * Tracks which traits of each non-king player can currently evolve and turns that into an on/off
 * collection flag, which on the server starts or ends an ore collection session priced per
 * upgrade. Initialize runs once after the players and managers exist. It subscribes to trait add
 * and remove events and to per-trait reactive values, keeps UpgradeAvailableTraits in sync, and
 * fires UpgradeAvailableTraitsUpdated, which recomputes IsCollectActive. Prices rise by a fixed
 * step after each upgrade, up to a cap. They go back to base at dawn, on a floor change, or when
 * the CheapCamp badge applies. UpgradeTrait rolls the choices, raises TraitSelected locally and,
 * on the server, sends the choice IDs to clients.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Floor;
using Mirror;
using R3;
using Scripts.Managers;
using UnityEngine;
using ZLinq;
using Traits;
using CyvaVan.Data;
using CyvaVan.Util.WrapperTypes;
using CyvaVan.Util.Preset;

public class UpgradeCamp : NetworkBehaviour
{
    [SerializeField] private ItemDetector.OreCollector collector;

    /// <summary>
    /// Carries the holder, the trait being upgraded and the resolved choice data. It is raised on
    /// the calling side by UpgradeTraitAsync and on non-server clients by RpcUpgradeTrait.
    /// </summary>
    public readonly ReactiveCommand<(TraitHolder, Trait, Data.Traits.Trait[])> TraitSelected = new();
    public readonly ReactiveProperty<bool> IsCollectActive = new(false);

    /// <summary>
    /// Keyed by each non-king player's holder. A set holds that player's traits that can evolve
    /// while IsCanRoll is false. Entries exist only after Initialize.
    /// </summary>
    public Dictionary<TraitHolder, HashSet<Trait>> UpgradeAvailableTraits { get; } = new();
    public ReactiveCommand UpgradeAvailableTraitsUpdated = new();
    /// <summary>
    /// Firing this clears the pending flag, raises the price unless CheapCamp applies, and restarts
    /// an active session at the new price.
    /// </summary>
    public readonly ReactiveCommand TraitUpgraded = new();

    // Price Management
    private int _overworldUpgradePrice = OverworldUpgradePriceBase;
    /// <summary>
    /// Each world keeps its own price. The one in use depends on whether Underworld currently
    /// reports the underworld.
    /// </summary>
    private int _underworldUpgradePrice = UnderworldUpgradePriceBase;

    private const int OverworldUpgradePriceBase = 3;
    private const int UnderworldUpgradePriceBase = 3;
    public const int OverworldUpgradeIncrement = 3;
    public const int UnderworldUpgradeIncrement = 3;
    /// <summary>
    /// Example: start at base 3, step 3. Prices go 3, 6, 9, and the clamp holds them at 9 after
    /// that.
    /// </summary>
    public const int MaxUpgradePrice = 9;

    /// <summary>
    /// Set when carried-over ore already covers the price. While it is set, a true IsCollectActive
    /// does not open a new session, until TraitUpgraded clears it.
    /// </summary>
    private bool _isUpgradePending = false;

    /// <summary>
    /// One combined subscription per trait, so re-adding or removing a trait disposes the earlier
    /// subscriptions.
    /// </summary>
    private readonly Dictionary<Trait, IDisposable> _traitDisposables = new();

    /// <summary>
    /// Cancellation through destroyCancellationToken ends the waits quietly when the object is
    /// destroyed first.
    /// </summary>
    private async void Awake()
    {
        try
        {
            await PlayerManager.WaitForLocalPlayerAsync(destroyCancellationToken);
            await PlayerManager.WaitForAllPlayersAsync(destroyCancellationToken);

            await UniTask.WaitUntil(() => PlayerManager.Local, cancellationToken: destroyCancellationToken);

            if (!Underworld.Instance.IsUnderworld.CurrentValue)
            {
                // In the overworld Initialize reads WaveManager.Instance, so it has to exist
                // before continuing.
                await UniTask.WaitUntil(() => WaveManager.IsExist, cancellationToken: destroyCancellationToken);
                DiscordIntegration.UpdateRichPresenceState("In Game");
            }

            Initialize();
        }
        catch (OperationCanceledException)
        {
            return;
        }
    }

    private void Initialize()
    {
        // The king gets no entry, so the king's traits never count toward an upgrade.
        foreach (var player in PlayerManager.Players.Select(x => x.Player).Where(x => !x.IsKing))
        {
            UpgradeAvailableTraits[player.TraitHolder] = new HashSet<Trait>();

            // Traits already held are checked before the add event is hooked, so none are missed.
            foreach (var trait in player.TraitHolder.Traits)
            {
                TraitAdded(trait, player);
            }

            Observable
                .FromEvent<Action<Trait>, Trait>(
                    h => h,
                    e => player.TraitHolder.OnTraitAddedEvent += e,
                    e => player.TraitHolder.OnTraitAddedEvent -= e
                )
                .Subscribe(trait => TraitAdded(trait, player))
                .RegisterTo(destroyCancellationToken);

            Observable
                .FromEvent<Action<Trait>, Trait>(
                    h => h,
                    e => player.TraitHolder.OnTraitRemovedEvent += e,
                    e => player.TraitHolder.OnTraitRemovedEvent -= e
                )
                .Subscribe(trait =>
                {
                    // A removed trait leaves the set, with a notification only if it was there.
                    // Its trait subscriptions are then disposed.
                    if (UpgradeAvailableTraits[player.TraitHolder].Contains(trait))
                    {
                        UpgradeAvailableTraits[player.TraitHolder].Remove(trait);
                        UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
                    }

                    if (!_traitDisposables.TryGetValue(trait, out var disposable)) return;
                    disposable.Dispose();
                    _traitDisposables.Remove(trait);
                })
                .RegisterTo(destroyCancellationToken);
        }

        UpgradeAvailableTraitsUpdated
            .Subscribe(_ => OnUpgradableTraitUpdated())
            .RegisterTo(destroyCancellationToken);

        TraitUpgraded
            .Subscribe(_ =>
            {
                _isUpgradePending = false;

                // Only increment price on success if not cheap camp
                if (!(BadgeHolder.IsExist && BadgeHolder.Instance.IsApplied<CheapCamp>()))
                {
                    if (Underworld.IsExist && Underworld.Instance.IsUnderworld.CurrentValue)
                    {
                        // Only the price of the current world rises.
                        _underworldUpgradePrice += UnderworldUpgradeIncrement;
                    }
                    else
                    {
                        _overworldUpgradePrice += OverworldUpgradeIncrement;
                    }

                    // Both prices are clamped. Example: 9 + 3 = 12, which becomes 9.
                    _underworldUpgradePrice = Math.Min(_underworldUpgradePrice, MaxUpgradePrice);
                    _overworldUpgradePrice = Math.Min(_overworldUpgradePrice, MaxUpgradePrice);
                }

                if (NetworkServer.active && IsCollectActive.CurrentValue)
                {
                    // Ending the session and starting a new one means the next upgrade is paid in
                    // full at the new price.
                    collector.EndSession();
                    var price = Underworld.IsExist && Underworld.Instance.IsUnderworld.CurrentValue
                        ? _underworldUpgradePrice
                        : _overworldUpgradePrice;
                    collector.StartSession(price);
                }

                OnUpgradableTraitUpdated();
            })
            .RegisterTo(destroyCancellationToken);

        // Handle day cycle changes
        if (!Underworld.Instance.IsUnderworld.CurrentValue)
        {
            // Any non-day status only recomputes the flag. At day start the overworld price goes
            // back to base, and the running session is restarted with carry-over.
            DayCycleManager.Instance.OnStatusChanged += status =>
            {
                if (status != DayCycleType.Day)
                {
                    UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
                    return;
                }

                if (!(BadgeHolder.IsExist && BadgeHolder.Instance.IsApplied<CheapCamp>()))
                {
                    if (NetworkServer.active && IsCollectActive.CurrentValue)
                    {
                        NPCTextManager.Instance.CreateNPCText(
                            transform.position,
                            new LanguageNetworkString("Script_CampUpgradeReset"),
                            2f,
                            NPCTextType.Normal
                        );
                    }
                }

                // Always reset to base price when the day starts
                _overworldUpgradePrice = OverworldUpgradePriceBase;
                // True means the carried ore already paid the base price and an upgrade is now
                // pending, so no recompute is fired.
                if (!RestartSessionWithCarryOver(_overworldUpgradePrice))
                {
                    UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
                }
            };

            // Each wave change recomputes the flag, which switches collection off for a night boss
            // wave or at end of day.
            WaveManager.Instance.OnWaveInfoChanged.Subscribe(this, (_, state) =>
                state.UpgradeAvailableTraitsUpdated.Execute(Unit.Default));
        }
        else
        {
            Underworld.Instance.CurrentFloor.Subscribe(this, (_, state) =>
            {
                // A floor change resets the underworld price, and the session restarts with
                // carry-over as at dawn.
                state._underworldUpgradePrice = UnderworldUpgradePriceBase;

                // Reset to base price on floor change
                if (!state.RestartSessionWithCarryOver(state._underworldUpgradePrice))
                {
                    state.UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
                }
            }).RegisterTo(destroyCancellationToken);
        }

        // Opens a session on the server when the flag turns on. It is skipped while an upgrade is
        // pending or a session is already running.
        IsCollectActive.Where(x => x)
            .Subscribe(this,
                (value, state) =>
                {
                    if (!NetworkServer.active) return;
                    if (state._isUpgradePending) return;
                    if (state.collector.IsAvailable) return;

                    var newPrice = Underworld.IsExist && Underworld.Instance.IsUnderworld.CurrentValue
                        ? state._underworldUpgradePrice
                        : state._overworldUpgradePrice;
                    state.collector.StartSession(newPrice);
                });

        // Skip(1) drops the value emitted at subscription, so the initial false does not end a
        // session.
        IsCollectActive.Skip(1).Where(x => !x)
            .Subscribe(this,
                (value, state) =>
                {
                    if (!NetworkServer.active) return;

                    state.collector.EndSession();
                });

        if (BadgeHolder.IsExist)
        {
            // CheapCamp resets only the price of the current world and then restarts the session
            // with carry-over.
            BadgeHolder.Instance.OnBadgeApplied.AddListener(badge =>
            {
                if (badge is not CheapCamp)
                    return;

                if (Underworld.IsExist && Underworld.Instance.IsUnderworld.CurrentValue)
                {
                    _underworldUpgradePrice = UnderworldUpgradePriceBase;
                }
                else
                {
                    _overworldUpgradePrice = OverworldUpgradePriceBase;
                }

                var price = Underworld.IsExist && Underworld.Instance.IsUnderworld.CurrentValue
                    ? _underworldUpgradePrice
                    : _overworldUpgradePrice;

                if (!RestartSessionWithCarryOver(price))
                {
                    UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
                }
            });
        }

        // The first computation, once every subscription is in place.
        UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
    }

    void TraitAdded(Trait trait, Player player)
    {
        void CheckTrait((Trait state, bool canEvolve) x)
        {
            // A trait counts as upgradable only if it can evolve and is not currently rollable.
            var isUpgradable = x.canEvolve && !x.state.IsCanRoll.CurrentValue;

            if (isUpgradable && !UpgradeAvailableTraits[player.TraitHolder].Contains(trait))
            {
                UpgradeAvailableTraits[player.TraitHolder].Add(x.state);
                UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
            }
            else if (!isUpgradable && UpgradeAvailableTraits[player.TraitHolder].Contains(trait))
            {
                UpgradeAvailableTraits[player.TraitHolder].Remove(trait);
                UpgradeAvailableTraitsUpdated.Execute(Unit.Default);
            }
        }

        // The trait in the tuple is fixed, so DistinctUntilChanged passes only real changes of
        // IsCanEvolve.
        var disposable1 = trait.IsCanEvolve
            .Select(trait, (x, state) => (state, x))
            .DistinctUntilChanged()
            .Subscribe(CheckTrait);

        // Only a switch to rollable triggers a check here. That check then takes the trait out of
        // the set.
        var disposable2 = trait.IsCanRoll.Where(x => x).Subscribe(trait, (a, t) =>
        {
            CheckTrait((t, t.IsCanEvolve.CurrentValue));
        });

        // Checks the state at the moment of adding, whatever the streams emit.
        CheckTrait((trait, trait.IsCanEvolve.CurrentValue));

        var disposable = Disposable.Combine(disposable1, disposable2);
        disposable.RegisterTo(destroyCancellationToken);

        // Re-adding the same trait replaces its subscriptions instead of throwing on Add.
        if (_traitDisposables.ContainsKey(trait))
        {
            _traitDisposables[trait].Dispose();
            _traitDisposables.Remove(trait);
        }

        _traitDisposables.Add(trait, disposable);
    }

    /// <summary>
    /// Restarts the server-side collection session at a new price while keeping ore already paid
    /// in, clamped to the new price. Example: 7 collected, new price 3, so carry-over is 3. Returns
    /// true only when the carried ore already covers the price, in which case the session is closed
    /// and an upgrade is marked pending. Clients, and a camp whose collection is off, always get
    /// false, and no session is started for them.
    /// </summary>
    private bool RestartSessionWithCarryOver(int newPrice)
    {
        if (!NetworkServer.active || !IsCollectActive.CurrentValue)
            return false;

        // The amount is read before EndSession so the count is not lost. Example: 7 collected and
        // new price 3 gives a carry-over of 3.
        var carryOver = collector.IsAvailable
            ? Math.Min(collector.GetAmount(), newPrice)
            : 0;

        if (collector.IsAvailable)
        {
            collector.EndSession();
        }

        collector.StartSession(newPrice);

        if (carryOver > 0)
        {
            collector.SetAmount(carryOver);
        }

        // With a carry-over equal to the price, the session is already full. It is closed at once
        // and the upgrade is marked pending.
        if (!collector.IsCollectedAllItems)
        {
            return false;
        }

        _isUpgradePending = true;
        collector.EndSession();
        return true;
    }

    private void OnUpgradableTraitUpdated()
    {
        // This applies in the overworld only, and only when the wave and day managers exist. A
        // night boss wave or end of day forces collection off.
        if (Underworld.IsExist && !Underworld.Instance.IsUnderworld.CurrentValue && WaveManager.IsExist && DayCycleManager.IsExist)
        {
            var waveInfo = WaveManager.Instance.CurrentWaveInfo;
            var isBossRound = DayCycleManager.Instance.DayCycleType == DayCycleType.Night && waveInfo.IsBossWave;
            var isEndOfDay = WaveManager.Instance.IsEndOfDay;

            if (isBossRound || WaveManager.Instance.IsEndOfDay)
            {
                IsCollectActive.Value = false;
                return;
            }
            if (isEndOfDay)
            {
                IsCollectActive.Value = false;
                return;
            }
        }

        // True if any holder has a trait in its set whose IsCanEvolve is true.
        var upgradeAvailable = UpgradeAvailableTraits.Any(pair => pair.Value.Any(trait => trait.IsCanEvolve.CurrentValue));
        var restSession = !collector.Session.IsAvailable;

        if (restSession && upgradeAvailable)
        {
            IsCollectActive.Value = true;
        }

        // Collection stays on while any upgrade is available, and otherwise goes off.
        if (upgradeAvailable)
        {
            IsCollectActive.Value = true;
            return;
        }

        IsCollectActive.Value = false;
    }

    private void OnDestroy()
    {
        // The subscriptions themselves end through destroyCancellationToken. Only the lookup
        // collections are cleared here.
        _traitDisposables.Clear();
        UpgradeAvailableTraits.Clear();
    }

    [ClientRpc]
    private void RpcUpgradeTrait(TraitHolder holder, Trait permanentTrait, string[] randomUpgradeTraits)
    {
        // The host already raised TraitSelected in UpgradeTraitAsync, so it returns here to avoid
        // a second event.
        if (NetworkServer.active) return;

        // client RPC로 해당 정보가 넘어왔을 때, 실제 Data와 연결
        var traitData = randomUpgradeTraits
            .Select(traitId =>
            {
                // IDs that Database cannot resolve are logged and dropped. If none resolve, no
                // event is raised.
                if (Database.TrySearch(traitId, out Data.Traits.Trait data))
                {
                    return data;
                }
                Debug.LogWarning($"Could not find trait with ID: {traitId}");
                return null;
            })
            .Where(trait => trait != null)
            .ToArray();

        if (traitData.Length == 0)
        {
            Debug.LogError("No valid traits found for upgrade options");
            return;
        }

        TraitSelected.Execute((holder, permanentTrait, traitData));
    }

    public void UpgradeTrait(TraitHolder holder, Trait permanentTrait)
    {
        // Runs without being awaited. Errors and cancellation stay inside the UniTaskVoid.
        UpgradeTraitAsync(holder, permanentTrait).Forget();
    }

    private async UniTaskVoid UpgradeTraitAsync(TraitHolder holder, Trait permanentTrait)
    {
        var king = PlayerManager.Daddy;
        if (king != null)
        {
            // Choices are rolled only after the king leaves the Production state. Destroying the
            // camp cancels the wait.
            if (king.State.HasState(PlayerState.Production))
            {
                await UniTask.WaitUntil(() => !king.State.HasState(PlayerState.Production), cancellationToken: destroyCancellationToken);
            }
        }

        var traits = holder.GetRandomUpgradeTraits(permanentTrait.Data);

        TraitSelected.Execute((holder, permanentTrait, traits));

        if (NetworkServer.active)
        {
            // Only trait IDs travel over the network. Each client turns them back into data
            // through Database.
            RpcUpgradeTrait(holder, permanentTrait, traits.Select(x => x.Id).ToArray());
        }
    }
}
