/*
 * Spawns a vine toward each of up to N living players and puts the boss into groggy once every
 * vine is gone. Skill starts MindVineAttack without awaiting it and returns at once.
 * MindVineAttack spawns the vines, waits, ends the skill, and hands the vines to a background
 * watcher. The watcher sets _vining while any vine is still active, which keeps IsAttackable
 * false. When the last vine goes, it raises OnVineDestroyed, which Init wires to the boss's
 * GoGoGroggy.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using KnockoutRafflesia.Network;
using R3;
using UnityEngine;
using ZLinq;
using CircleCollider2D = UnityEngine.CircleCollider2D;
using Color = UnityEngine.Color;
using Debug = UnityEngine.Debug;
using Gizmos = UnityEngine.Gizmos;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Object = UnityEngine.Object;

public class BossSkill_MindVine : BossSkillHolder
{
    [SerializeField] private VineEntity _vineEntityPrefab;
    [SerializeField] private int _vineCount;
    [SerializeField] private float _waitTimeAfterVineCreation = 1f;
    [SerializeField] private float _mindControlDuration = 1f;
    [SerializeField] private float _mindControlRange = 3f;
    [SerializeField] private float _mindControlInterval = 1f;
    [SerializeField] private float _vineDist = 4f;

    private RafflesiaBoss _rafflesiaBoss;
    private RafflesiaWatch _rafflesiaWatch;
    
    private bool _vining;

    public event Action OnVineDestroyed;

    /// <summary>
    /// The skill can be used only while no vines from an earlier use remain and at least one player
    /// is alive.
    /// </summary>
    public override bool IsAttackable => !_vining && GetAvailablePlayers().Count > 0;

    protected override UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        _rafflesiaWatch?.SetWatchCurrentTarget();
        
        MindVineAttack().Forget();
        return UniTask.CompletedTask;
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        OnVineDestroyed += bossBase.GoGoGroggy;

        _rafflesiaBoss = bossBase as RafflesiaBoss;
        _rafflesiaWatch = bossWatch as RafflesiaWatch;
    }

    private async UniTask MindVineAttack()
    {
        var allPlayers = GetAvailablePlayers();
        // Example: with three living players and _vineCount 5, Take(5) keeps all three, so three
        // vines spawn. With two players, only the farther one gets a vine. With one player, no
        // vine spawns.
        var vineCount = allPlayers.Count switch
        {
            <= 1 => 0,
            2 => 1,
            _ => _vineCount
        };
        var availablePlayers = allPlayers.AsValueEnumerable().Take(vineCount).ToList();
        var vines = new VineEntity[availablePlayers.Count];

        for (int i = 0; i < availablePlayers.Count; i++)
        {
            var player = availablePlayers[i];
            // If a player stands exactly on the boss, the normalized difference is zero and the
            // vine spawns at the boss position.
            var diff = (player.transform.position - transform.position).normalized;
            var pos = transform.position + diff * _vineDist;

            var vine = NetworkPoolManager.Get(_vineEntityPrefab, pos, Quaternion.identity);
            // Vines are tied to the boss's lifetime token, not the skill token, so they keep
            // attacking after StopSkill.
            vine.SetCancellationToken(BossBase.LifetimeCancellationToken);
            vine.AttackAsync(player);

            vines[i] = vine;
        }

        // If the skill token is cancelled during this wait, the lines below do not run, so no
        // watcher starts for these vines.
        await UniTask.WaitForSeconds(_waitTimeAfterVineCreation, false, PlayerLoopTiming.Update, SkillCancellationTokenSource.Token);

        // This is not awaited, so StopSkill runs right away while the watcher keeps polling in the
        // background.
        WaitForVineDestroyed(vines);
        StopSkill();
    }

    private List<Player> GetAvailablePlayers()
    {
        // Players are sorted farthest first by squared distance, so Take in MindVineAttack targets
        // the farthest players.
        return PlayerManager.Players
            .Where(x => !x.Player.IsDead)
            .Select(x => x.Player)
            .OrderByDescending(x => (x.transform.position - transform.position).sqrMagnitude)
            .ToList();
    }

    private async void WaitForVineDestroyed(VineEntity[] vines)
    {
        if (vines.Length == 0)
        {
            return;
        }
        
        // If every vine is already null or inactive, the method returns without raising
        // OnVineDestroyed, so the boss does not go groggy.
        if (vines.All(vine => vine == null || !vine.gameObject.activeInHierarchy))
        {
            return;
        }

        _vining = true;
        // The check runs every Update frame with no cancellation token, until all vines are null
        // or inactive.
        await UniTask.WaitUntil(() => vines.All(vine => vine == null || !vine.gameObject.activeInHierarchy), PlayerLoopTiming.Update);
        
        _vining = false;
        OnVineDestroyed?.Invoke();
    }
}
