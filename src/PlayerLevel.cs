/*
 * Keeps a player's level and experience in network-synced fields and raises events as they change.
 * Exp enters on the server through AddExp or CmdAddExp; AddExp calls LevelUp while the current exp
 * covers the next level's requirement read from the database. LevelUp carries the leftover exp
 * over, raises the level, knocks back nearby living enemies and plays effects on every client.
 * Writes through the Network setters run the hooks: the exp hook spawns a throttled pickup effect
 * and fires OnExpChanged, and the level hook fires OnLevelUp once per level gained. Start must run
 * first so the player reference is set.
 */
using System;
using Data;
using Data.PlayerStats;
using CyvaVan.Data;
using CyvaVan.GameLog;
using CyvaVan.Util;
using CyvaVan.Util.Preset;
using Mirror;
using UnityEngine;

public class PlayerLevel : NetworkBehaviour, IWithData<PlayerStatPerLevel>
{
    public event Action<int> OnExpChanged;
    public event Action<int> OnLevelUp;
    public event Action<int> OnLevelReset;

    [SyncVar(hook = nameof(OnLevelChanged))] [SerializeField]
    private int level = 1;

    [SyncVar(hook = nameof(SyncStatChanged))] [SerializeField]
    private int exp = 0;

    // The setters Mirror's weaver makes for a [SyncVar]: set the field, run the hook on a change.
    public int Networklevel
    {
        get => level;
        set { if (level == value) return; var old = level; level = value; OnLevelChanged(old, value); }
    }

    public int Networkexp
    {
        get => exp;
        set { if (exp == value) return; var old = exp; exp = value; SyncStatChanged(old, value); }
    }

    [SerializeField] private GameObject levelUpEffect;
    [SerializeField] private float levelUpPushRange = 2.0f;

    private Player _player;

    public int Level => level;

    public int Exp
    {
        get => exp;
        // Going through Networkexp rather than the field makes the hook and OnExpChanged run.
        set => Networkexp = value;
    }

    public int ExpToNextLevel
    {
        get
        {
            // The table row keyed by the next level's number holds the exp needed to leave the
            // current level; at level 3 it looks up "4". If the lookup throws, the result is
            // Int32.MaxValue, so AddExp's loop ends there.
            try
            {
                string next = (level + 1).ToString();
                return Database.Search<PlayerStatPerLevel>(next).NeedExp;
            }
            catch
            {
                return Int32.MaxValue;
            }
        }
    }

    public PlayerStatPerLevel Data { get; set; }

    private static readonly LazyAddressable<GameObject> ExpGetEffectObj = new("EXPEffect");
    private float _lastExpGetEffectTime = 0.0f;

    public string SumExp
    {
        get
        {
            int sum = 0;
            // Adds NeedExp of rows "1" through level-1, then the current exp; at level 1 the loop
            // is skipped and the text is just exp.
            for (int i = 1; i < level; i++)
            {
                sum += Database.Search<PlayerStatPerLevel>(i.ToString()).NeedExp;
            }

            sum += exp;
            return sum.ToString();
        }
    }

    public void ResetLevel()
    {
        int prevLevel = level;
        int prevExp = exp;

        var data = Database.Search<Data.LivingEntity>(_player.Data.Id).Stats;
        _player.Stat.InitStat(StatType.AttackDamage, data[StatType.AttackDamage]);
        _player.Stat.InitStat(StatType.AttackSpeed, data[StatType.AttackSpeed]);
        _player.Stat.InitStat(StatType.CriticalChance, data[StatType.CriticalChance]);
        // A king gets 1.2 times the base max health, e.g. 100 becomes 120, also kept as
        // initHealth.
        var hp = _player.IsKing ? (data[StatType.MaxHealth] * 1.2f) : data[StatType.MaxHealth];
        _player.Stat.InitStat(StatType.MaxHealth, hp);
        _player.initHealth = hp;
        _player.Stat.InitStat(StatType.Luck, data[StatType.Luck]);

        // OnLevelChanged runs from old+1 up to 1, an empty range on a drop, so no OnLevelUp fires;
        // OnLevelReset is raised below instead.
        Networklevel = 1;
        Networkexp = 0;

        if (_player != null)
        {
            StatisticCollector.Collect("playerLevelReset", new { playerId = _player.PlayerObjectController.PlayerId, prevLevel, prevExp });
        }
        
        TrackingHelper.UpdateContext();
        OnLevelReset?.Invoke(level);
    }

    void Start()
    {
        _player = GetComponent<Player>();
    }

    [Server]
    public void AddExp(int point)
    {
        Networkexp = exp + point;

        // Example: needing 100 then 150, AddExp(300) at level 1 goes to level 2 with 200, then
        // level 3 with 50, and stops once 50 is below the next requirement.
        while (exp >= ExpToNextLevel)
        {
            LevelUp();
        }
        
        TrackingHelper.UpdateContext();
    }

    [Command]
    public void CmdAddExp(int point)
    {
        // The owner's TombstoneExpHolder sends the exp the player is missing, a positive amount.
        if (point <= 0) return;
        AddExp(point);
    }

    [Server]
    public void LevelUp()
    {
        int prevLevel = level;

        // The requirement is read before the level rises, so it is the cost of the current level;
        // Math.Max keeps exp at zero or above when LevelUp is called with too little.
        Networkexp = Math.Max(0, exp - ExpToNextLevel);
        Networklevel = level + 1;

        LevelUpPushEnemies();
        RpcLevelUpEffect();
        
        if (_player != null)
        {
            StatisticCollector.Collect("playerLevelUp", new { playerId = _player.PlayerObjectController.PlayerId, prevLevel, newLevel = level });
        }

        TrackingHelper.UpdateContext();
    }

    [Server]
    private void LevelUpPushEnemies()
    {
        foreach (var closeEnemy in EntityManager.GetAttackTargetsInRange(_player.AttackTargets, levelUpPushRange, _player.CenterPos))
        {
            if (closeEnemy is LivingEntity { IsDead: false } livingEnemy)
            {
                // The push points away from this player and has length levelUpPushRange; only
                // living entities that are not dead and have a Movement are knocked back.
                var v = (closeEnemy.transform.position - transform.position).normalized * levelUpPushRange;
                if (livingEnemy.TryGetComponent(out Movement movement))
                {
                    movement.KnockBack(v);
                }
            }
        }
    }

    [Server]
    private void LevelUpPushItems()
    {
        foreach (var item in ItemManager.GetItemsInRange(_player.CenterPos, levelUpPushRange))
        {
            if (!item.isPlayerItem)
            {
                var direction = (item.transform.position - transform.position).normalized;

                // Items not owned by a player are kicked at 0.3 of the range, 0.6 with the default
                // 2.0.
                var vector = (levelUpPushRange * 0.3f) * direction;
                item.RpcOnKick(_player, vector);
            }
        }
    }
    
    [ClientRpc]
    private void RpcLevelUpEffect()
    {
        // Runs on every client; the effect follows the player's feet for 3 seconds.
        var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(levelUpEffect,
            _player.PlayerFootTransform.position, Vector3.zero);
        effect.SetTarget(_player.PlayerFootTransform);
        effect.SetDuration(3.0f);

        // 레벨업 텍스트는 서버에서만 처리
        if (NetworkServer.active)
        {
            NetworkSingleton<NPCTextManager>.Instance.CreateNPCText(transform.position + Vector3.up * 0.5f + Vector3.right * 0.5f,
                new LanguageNetworkString("Script_LevelUp"), 1.0f, NPCTextType.Normal);
        }

        if (isLocalPlayer)
        {
            MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
            {
                SoundEnum = SoundEnum.LevelUp,
                Position = transform.position,
                Volume = 0.5f,
                MinDistance = 0.2f,
                MaxDistance = 6.0f,
                IsRandomPitch = false,
                Pitch = Level % 5 * 0.1f + 1.0f
            });
        }
    }

    private void SyncStatChanged(int oldValue, int newValue)
    {
        // Spawns at most one pickup effect per 0.1 seconds and none before Start; OnExpChanged
        // fires on every change.
        if (Time.time - _lastExpGetEffectTime >= 0.1f && _player != null)
        {
            _lastExpGetEffectTime = Time.time;
            PoolManager.Get(ExpGetEffectObj.Value.GetComponent<Effect>(), _player.CenterPos, Quaternion.identity)
                .SetTarget(_player.Center);
        }
        OnExpChanged?.Invoke(exp);
    }

    public void CallExpChanged()
    {
        // Re-sends the current exp to listeners without changing it.
        OnExpChanged?.Invoke(exp);
        TrackingHelper.UpdateContext();
    }

    private void OnLevelChanged(int oldValue, int newValue)
    {
        // Fires once per level crossed, so going from 2 to 4 fires 3 and 4.
        for (int i = oldValue + 1; i <= newValue; i++)
        {
            OnLevelUp?.Invoke(i);
        }
        
        TrackingHelper.UpdateContext();
    }
}
