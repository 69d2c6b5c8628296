/*
 * Gives the linked player a random stat increase per level-up and shows it as a slot reveal.
 * Level-ups add to _stack, and Update consumes one at a time while no shuffle runs. On the server
 * it picks a luck-weighted rank and a ratio-weighted stat and broadcasts them. Each client plays
 * ranks from Common up to the chosen one. Only where the server is active is the stat raised after
 * the reveal, before ExitAsync. A level reset drops pending level-ups and cancels the current run.
 */
using System;
using System.Globalization;
using System.Threading;
using Cysharp.Threading.Tasks;
using Data.PlayerStats;
using CyvaVan.Data;
using LitMotion.Extensions;
using Mirror;
using Unity.Cinemachine;
using UnityEngine;
using ZLinq;

public class StatSlotMachine : SlotMachinePresenter
{
    [SerializeField] private Player player;
    [SerializeField] private Sprite[] sprites;

    public Player Player => player;

    [Server]
    public void TriggerShuffle(Data.Rank rank)
    {
        // The caller supplies the rank, but the stat is always drawn here before both are
        // broadcast.
        var statType = GetTargetStatType();
        RpcShuffle(rank, statType);
    }

    [ClientRpc]
    private void RpcShuffle(Data.Rank rank, StatType statType)
    {
        // A new RPC cancels any run still playing on this client. The link to
        // destroyCancellationToken stops the run when the object is destroyed.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);
        RunShuffleAsync(rank, statType, _cts.Token).Forget();
    }

    private async UniTaskVoid RunShuffleAsync(Data.Rank rank, StatType statType, CancellationToken token)
    {
        // Keeps Update from starting another shuffle until the finally block clears the flag.
        _isShuffling = true;
        var rankSequence = BuildRankSequence(rank);
        // The result is always the last rank, e.g. Epic builds [Common, Epic] with index 1.
        var finalRankIndex = rankSequence.Length - 1;
        // The amount is looked up by stat name and rank. The same value is shown as "+ amount" and
        // added to the stat.
        var amount = Database.Search<UpgradeStatAmount>(statType.ToString()).Amounts[rank];

        var data = new PresentationData
        {
            RankSequence = rankSequence,
            ResultRankIndex = finalRankIndex,
            ItemSprites = sprites,
            ResultItemIndex = StatTypeToIndex(statType),
            ResultText = "+ " + amount.ToString(CultureInfo.InvariantCulture)
        };

        try
        {
            await PlayAsync(data, token);

            // The stat changes only on the active server and only after PlayAsync completes, so a
            // reset during the reveal grants nothing.
            if (NetworkServer.active)
            {
                player.Stat[statType].BaseValue += amount;
                NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(player.transform.position,
                    new StatIncreaseString { StatType = statType }, 2f, NPCTextType.Normal);
            }

            await ExitAsync(token);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _isShuffling = false;
        }
    }

    /// <summary>
    /// Counts level-ups not yet turned into shuffles. Update decrements it only when it is above
    /// zero.
    /// </summary>
    private uint _stack;
    private bool _isShuffling;

    private CancellationTokenSource _cts;

    private void Start()
    {
        player.PlayerLevel.OnLevelUp += OnLevelUp;
        player.PlayerLevel.OnLevelReset += OnLevelReset;
        // Each revealed step reports 100 / totalSteps as its luck value, e.g. 50 for each of
        // Epic's two steps.
        OnRankStepRevealed += (_, _, totalSteps) =>
        {
            player.OnLuckyEvent?.Invoke(this, new LuckEventArgs(player, 1f / totalSteps * 100f));
        };
    }

    private void OnLevelUp(int level)
    {
        _stack++;
    }

    private void OnLevelReset(int level)
    {
        _stack = 0;
        // Cancelling makes the running shuffle exit through its finally block, and
        // CancelPresentation hides the panel at once.
        _cts?.Cancel();
        _cts?.Dispose();
        _cts = null;
        this.CancelPresentation();
        _isShuffling = false;
    }

    private void Update()
    {
        if (_stack > 0 && !_isShuffling)
        {
            // The flag is raised before anything is sent, so later frames wait for this shuffle.
            _isShuffling = true;
            _stack--;

            if (NetworkServer.active)
            {
                var rank = GetRandomRank(player);
                var statType = GetTargetStatType();
                RpcShuffle(rank, statType);
            }
        }
    }

    /// <summary>
    /// Luck scales factor by the LuckFactor ratio; factor stays 0 with no player or when that ratio
    /// is 0. With ratios 70/25/5 and factor 1, the weights become 75/50/75, lifting Legendary from
    /// 5% to 37.5%.
    /// </summary>
    public static Data.Rank GetRandomRank(Player player)
    {
        var factor = 0f;
        if (player != null)
        {
            var luckFactor = Database.Search<UpgradeStatRatio>("LuckFactor").Ratio;
            if (!Mathf.Approximately(luckFactor, 0f))
            {
                factor = player.Stat.Luck.Value / luckFactor;
            }
        }

        var commonRatio = Database.Search<UpgradeStatRatio>(nameof(Data.Rank.Common)).Ratio;
        var epicRatio = Database.Search<UpgradeStatRatio>(nameof(Data.Rank.Epic)).Ratio;
        var legendaryRatio = Database.Search<UpgradeStatRatio>(nameof(Data.Rank.Legendary)).Ratio;
        var ratio = new[]
        {
            commonRatio + legendaryRatio * factor,
            epicRatio + epicRatio * factor,
            legendaryRatio + commonRatio * factor
        };

        // Subtracts each weight until the draw drops to zero or below. For example, a draw of 120
        // out of 200 passes 75 but ends within 125, giving Epic.
        var random = UnityEngine.Random.Range(0, ratio[0] + ratio[1] + ratio[2]);
        for (var i = 0; i < ratio.Length; i++)
        {
            random -= ratio[i];

            if (!(random <= 0f)) continue;

            return i switch
            {
                0 => Data.Rank.Common,
                1 => Data.Rank.Epic,
                2 => Data.Rank.Legendary,
                _ => Data.Rank.Common
            };
        }

        // Reached only when the draw stays above zero after all weights, e.g. through rounding.
        return Data.Rank.Common;
    }

    private static StatType GetTargetStatType()
    {
        var stats = new[]
        {
            Database.Search<UpgradeStatRatio>(nameof(StatType.AttackDamage)),
            Database.Search<UpgradeStatRatio>(nameof(StatType.MaxHealth)),
            Database.Search<UpgradeStatRatio>(nameof(StatType.Luck)),
            Database.Search<UpgradeStatRatio>(nameof(StatType.AttackSpeed)),
            Database.Search<UpgradeStatRatio>(nameof(StatType.CriticalChance)),
        };

        // Uses the same subtract-until-zero pick over the five stat ratios, in the order of the
        // switch below.
        var random = UnityEngine.Random.Range(0f, stats.Sum(x => x.Ratio));

        for (var i = 0; i < stats.Length; i++)
        {
            random -= stats[i].Ratio;

            if (!(random <= 0f)) continue;

            return i switch
            {
                0 => StatType.AttackDamage,
                1 => StatType.MaxHealth,
                2 => StatType.Luck,
                3 => StatType.AttackSpeed,
                4 => StatType.CriticalChance,
                _ => StatType.AttackDamage
            };
        }

        return StatType.AttackDamage;
    }

    /// <summary>
    /// Lists the ranks revealed on the way up from Common. Its length sets the step count, the
    /// burst sizes and the luck reports.
    /// </summary>
    public static Data.Rank[] BuildRankSequence(Data.Rank rank)
    {
        return rank switch
        {
            Data.Rank.Common => new[]
            {
                Data.Rank.Common,
            },
            Data.Rank.Epic => new[]
            {
                Data.Rank.Common,
                Data.Rank.Epic,
            },
            Data.Rank.Legendary => new[]
            {
                Data.Rank.Common,
                Data.Rank.Epic,
                Data.Rank.Legendary,
            },
            _ => new[] { Data.Rank.Common }
        };
    }

    /// <summary>
    /// The order must match the sprites array and the order used in GetTargetStatType.
    /// </summary>
    private static int StatTypeToIndex(StatType statType)
    {
        return statType switch
        {
            StatType.AttackDamage => 0,
            StatType.MaxHealth => 1,
            StatType.Luck => 2,
            StatType.AttackSpeed => 3,
            StatType.CriticalChance => 4,
            _ => 0
        };
    }
}
