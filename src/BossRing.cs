/*
 * Runs a networked boss encounter: pillars activate as days pass, and on a night when as many
 * pillars are active as bossRingData lists wave counts, the boss spawns and an intro timeline
 * plays. The server drives it: DayCycleManager's status event leads to ApplyPillar and then to
 * BossProductionGo, which clears items, plants and trees, spawns the boss and calls BossSetting,
 * whose BossBind RPC makes every client bind the boss and camera to the timeline and play it. When
 * a director stops, clients report to the server, and the server, on its own stop, runs queued
 * tasks, unhides players and unpauses the boss.
 */
using System;
using System.Collections.Generic;
using _02.Scripts.Entity.StructureEntity.Nexus.UI;
using _02.Scripts.SingleGameInstance.PlayerManagers;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Floor;
using ItemType = Data.ItemType;
using KBCore.Refs;
using Mirror;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.Playables;
using UnityEngine.Serialization;
using UnityEngine.Timeline;
using ZLinq;

/// <summary>
/// The PlayableDirector property fetches this required component lazily, and Awake adds a
/// TimelineAudioPlayer when one is absent.
/// </summary>
[RequireComponent(typeof(PlayableDirector))]
public class BossRing : NetworkBehaviour, IPoolable, IFloorReady
{
    /// <summary>
    /// Raised from BossSetting, which this class reaches only through BossProductionGo on the
    /// server, once a boss has been spawned.
    /// </summary>
    public event Action OnBossSpawned;
    /// <summary>
    /// Raised inside the BossBind ClientRpc, so every client receives the bound boss before its
    /// timeline starts.
    /// </summary>
    public Action<BossBase> OnClientBossBindedEvent;
    
    [FormerlySerializedAs("_worldBound")] [SerializeField] private Collider2D worldBound;
    [FormerlySerializedAs("_cameraBound")] [SerializeField] private BoxCollider2D cameraBound;
    [FormerlySerializedAs("_bossCameraSize")] [SerializeField] private float bossCameraSize = 7.13f;
    [FormerlySerializedAs("_showBound")] [SerializeField] private bool showBound = true;

    /// <summary>
    /// Set by the container through SetBossRingData; ApplyPillar and the night check read its
    /// PillarWaveCounts, so it must be set before either runs.
    /// </summary>
    [FormerlySerializedAs("BossRingData")] [HideInInspector] public BossRingData bossRingData;
    [FormerlySerializedAs("_bossPrefab")] [SerializeField] private Entity bossPrefab;
    [FormerlySerializedAs("_bossController")] [SerializeField] protected Transform bossController;
    /// <summary>
    /// Filled once by GetPillars from children, inactive ones included; ApplyPillar and
    /// RpcActivePillar index it by PillarWaveCounts position, so each entry needs a pillar at the
    /// same index.
    /// </summary>
    private List<Pillar> _pillars = new ();
    [FormerlySerializedAs("_preLoadPrefabs")] [SerializeField] private List<PreLoadData> preLoadPrefabs;
    
    private PlayableDirector _playableDirector;
    private BossBase _bossBase;
    
    [SerializeField] private Vector2 _bossWatchDirection = Vector2.left;
    
    [SerializeField] private SoundEnum BossMusic = SoundEnum.BossActionLoop;
    private readonly Dictionary<Item, bool> _savedItems = new();
    /// <summary>
    /// Item ids that ClearItems keeps even when the item is marked removable after the stage.
    /// </summary>
    private string[] _maintainItemIds = new string[] { "Item_WaterGun", "Item_Generator", "Item_Consent", "Item_Plug", "Item_Lighter", "Item_Torch"};

    #region BossRing Manager
    
    /// <summary>
    /// Every enabled ring, kept in step by OnEnable and OnDisable, so ClearBossRings can release
    /// all of them at once.
    /// </summary>
    private static List<BossRing> BossRings { get; } = new ();
    public static void ClearBossRings()
    {
        // Iterates a copy because releasing a ring can disable it, and OnDisable then removes it
        // from BossRings during the loop.
        foreach (BossRing bossRing in BossRings.ToArray())
        {
            if (bossRing == null) continue;
            NetworkPoolManager.Release(bossRing.gameObject);   
        }
    }
    
    private void OnEnable() => BossRings.Add(this);
    private void OnDisable() => BossRings.Remove(this);
    #endregion
    
    /// <summary>
    /// Cached on first access; RequireComponent guarantees the director exists.
    /// </summary>
    protected PlayableDirector PlayableDirector => _playableDirector ??= GetComponent<PlayableDirector>();
    protected BossBase BossBase => _bossBase;
    
    public void SetBoss(BossBase bossBase)
    {
        _bossBase = bossBase;
    }
    
    protected virtual void Awake()
    {
        // OnSpawned removes and re-adds this same handler, so a pooled ring reused after Awake
        // still has a single subscription.
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;   
        }
        if (GetComponent<TimelineAudioPlayer>() == null) 
            gameObject.AddComponent<TimelineAudioPlayer>();
        GetPillars();
        PlayableDirector.stopped += OnPlayableDirectorStopped;
        // Only the server counts director stops, so only it listens for departing players.
        if (NetworkServer.active)
        {
            PlayerManager.OnPlayerRemoved += OnPlayerRemoved;
        }
    }

    /// <summary>
    /// Re-running Check lets a departure lower the number of human players needed, provided the
    /// player is already gone from PlayerManager.Players. Example: three humans, two have reported,
    /// one leaves; 2 &gt;= 2 and the all-stopped RPC is sent.
    /// </summary>
    private void OnPlayerRemoved(int playerId, int connectionId)
    {
        Check();
    }

    private void GetPillars()
    {
        if (_pillars.Count == 0)
        {
            _pillars = GetComponentsInChildren<Pillar>(true).ToList();
        }
    }

    protected virtual void OnPlayableDirectorStopped(PlayableDirector director) => PlayableDirectorStopped().Forget();

    /// <summary>
    /// Server-side count of director-stopped reports, reset to zero by BossSetting and whenever
    /// Check completes.
    /// </summary>
    private int _playableDirectorStopCount;

    /// <summary>
    /// Runs on every instance whose director stops: it clears isPlaying, reports to the server,
    /// hides the cinematic UI and unparents the boss so it no longer moves with bossController.
    /// </summary>
    private async UniTask PlayableDirectorStopped()
    {
        isPlaying = false;
        CmdSendDirectorStopped();
        CinematicCanvas.Instance.HideCinematicCanvas();
        _bossBase.transform.SetParent(null);
        // The remaining steps run only on the server.
        if (NetworkServer.active == false) return;
        // Queued tasks finish before players are shown again and the boss resumes.
        await ProcessBossAdditionalTasks();

        PlayerManager.Players.ForEach(player =>
        {
            player.Player.IsHide.DeActive(this);
        });
        
        _bossBase.PauseBoss = false;
    }

    /// <summary>
    /// requiresAuthority is false so any client, not only the object's owner, can report that its
    /// timeline ended.
    /// </summary>
    [Command(requiresAuthority = false)]
    private void CmdSendDirectorStopped()
    {
        _playableDirectorStopCount++;
        Check();
    }
    private void Check()
    {
        if (NetworkServer.active == false) return;  
        // AI players are left out of the threshold. With two humans and one AI, the second report
        // sends the RPC and the counter resets to zero.
        if(_playableDirectorStopCount < PlayerManager.Players.Count(x => !x.Player.IsAI)) return;
        _playableDirectorStopCount = 0;
        
        RpcSendDirectorAllStopped();
    }

    public virtual void BossRingFunc1()
    {
    }

    public virtual void BossRingFunc2()
    {
    }

    #region CameraShake
    /// <summary>
    /// Shakes with the given strength for a fixed 0.3 seconds.
    /// </summary>
    public void CameraShake(float strength)
    {
        ShakeCamera.Instance.GoShake(strength, 0.3f);
    }
    #endregion
    
    [ClientRpc]
    private void RpcSendDirectorAllStopped()
    {
        safeIsPlaying = false;
    }

    #region BossAdditionalTasks
    private readonly Queue<Func<UniTask>> _bossAdditionalTasks = new();

    /// <summary>
    /// Tasks run one at a time in the order added, each awaited before the next; a task queued
    /// while the loop runs is also picked up because Count is checked on every pass.
    /// </summary>
    private async UniTask ProcessBossAdditionalTasks()
    {
        while (_bossAdditionalTasks.Count > 0)
        {
            await _bossAdditionalTasks.Dequeue()();
        }
    }

    /// <summary>
    /// Queued tasks are only run from PlayableDirectorStopped on the server.
    /// </summary>
    public void AddBossAdditionalTask(Func<UniTask> task) => _bossAdditionalTasks.Enqueue(task);
    #endregion
    
    public void SetBossRingData(BossRingData bossRingData)
    {
        this.bossRingData = bossRingData;
    }

    /// <summary>
    /// Activates pillars in order until reaching the one whose wave count covers the next day.
    /// Example: PillarWaveCounts [1, 3, 5, 7] and floor 2: index 0 is activated and 3 &lt;= 1
    /// fails; index 1 is activated, 3 &lt;= 3 holds and the loop stops with two pillars up.
    /// </summary>
    public void ApplyPillar()
    {
        GetPillars();
        // The floor is the day count, or 4 when only an Underworld singleton exists; with neither
        // there is nothing to apply.
        int floor = NetworkSingleton<DayCycleManager>.IsExist
            ? NetworkSingleton<DayCycleManager>.Instance.DayCount
            : NetworkSingleton<Floor.Underworld>.IsExist ? 4 : -1;
        if (floor == -1)
        {
            return;
        }
        
        for (int i = 0; i < bossRingData.PillarWaveCounts.Count; i++)
        {
            // Pillars already active are skipped so the RPC goes out only for newly reached ones.
            if (_pillars[i].IsActive == false)
            {
                RpcActivePillar(i);
            }

            if (floor + 1 <= bossRingData.PillarWaveCounts[i])
            {
                break;
            }
        }
    }

    /// <summary>
    /// Turns on the bounds, makes worldBound the global WorldBound collider and confines the
    /// Cinemachine camera to cameraBound; runs on the server and again on each client through
    /// RpcBoundActive.
    /// </summary>
    public void ActiveBound()
    {
        if (worldBound != null)
        {
            worldBound?.gameObject.SetActive(true);
            WorldBound.Collider2D = worldBound;
        }

        if (cameraBound != null)
        {
            cameraBound?.gameObject.SetActive(true);
            Define.CinemachineCamera.SetConfiner(cameraBound);
        }
    }

    public void DeactiveBound()
    {
        worldBound?.gameObject.SetActive(false);
        cameraBound?.gameObject.SetActive(false);
    }

    private void OnDrawGizmos()
    {
        if (showBound == false)
        {
            return;
        }
        // Only a BoxCollider2D world bound can be drawn; its size is scaled component-wise by the
        // transform's local scale.
        if (!(worldBound is BoxCollider2D box))
        {
            return;
        }
        Gizmos.color = Color.red;
        Gizmos.DrawWireCube(worldBound.transform.position, box.size * (Vector2)worldBound.transform.localScale);
    }
    
    /// <summary>
    /// Only night transitions matter. The pillar count is taken before OnStatusChanged(bool) calls
    /// ApplyPillar, so pillars raised this night do not count toward starting the boss tonight; a
    /// dayCount of -1 also blocks it.
    /// </summary>
    private void OnStatusChanged(DayCycleType cycleType)
    {
        if (cycleType.HasFlagNonAlloc(DayCycleType.Night))
        {
            int dayCount = NetworkSingleton<DayCycleManager>.Instance.DayCount;
            int activePillerCount = _pillars.Count(x => x.IsActive);
            OnStatusChanged(activePillerCount >= bossRingData.PillarWaveCounts.Count && dayCount != -1);
        }
    }

    /// <summary>
    /// ApplyPillar always runs and the boss sequence only when isBossProduction is true;
    /// OnFloorReady passes true and so skips the night and pillar checks.
    /// </summary>
    private void OnStatusChanged(bool isBossProduction)
    {
        ApplyPillar();
        if (isBossProduction)
        {
            RpcPlayBossBGM();
            BossProductionGo();
            ClearItems();
            ClearPlants();
            ClearTrees();
        }
    }

    /// <summary>
    /// Server only; the removal itself runs on every client through RpcClearTrees.
    /// </summary>
    private void ClearTrees()
    {
        if(NetworkServer.active == false) return;
        if (NetworkSingleton<StageController>.IsExist)
        {
            RpcClearTrees();
        }
    }
    
    private SoundObject _bgmSoundObject;
    
    /// <summary>
    /// The returned SoundObject is kept so the end of the boss's death production can fade the
    /// music out over 0.5 seconds.
    /// </summary>
    [ServerCallback, ClientRpc]
    private void RpcPlayBossBGM()
    {
        _bgmSoundObject = SoundManager.Instance.PlaySound(new SoundData
        {
            AudioType = AudioType.BGM,
            SoundEnum = BossMusic,
            MinDistance = 1,
            MaxDistance = 20,
            Loop = true,
            Volume = 1,
        });
    }

    [ClientRpc]
    private void RpcClearTrees()
    {
        NetworkSingleton<StageController>.Instance.RemoveTrees();
    }

    /// <summary>
    /// Server only. Items with traits, weapons, resources and held items are kept, as are boxes,
    /// potions and explosives inside the world bound; of the rest, upgraders are hidden on clients
    /// instead of removed, and removable items not listed in _maintainItemIds are removed.
    /// </summary>
    private void ClearItems()
    {
        if(NetworkServer.active == false) return;
        
        // Targets are collected first and acted on after the loop, so nothing is removed during
        // the enumeration of ItemManager.Items.
        List<Item> itemsToDestroy = new List<Item>();
        List<Item> Upgraders = new List<Item>();
        foreach (Item item in ItemManager.Items)
        {
            if (item.IsHaveTrait)
            {
                continue;
            }
            if (item.Type.HasAnyFlag(ItemType.Weapon))
            {
                continue;
            }
            if (item.Type.HasAnyFlag(ItemType.Resource))
            {
                continue;
            }
            
            if (WorldBound.IsIn(item.transform.position, 0))
            {
                if (item.Type.HasAnyFlag(ItemType.Box) || item.Type.HasAnyFlag(ItemType.Potion) ||
                    item.Type.HasAnyFlag(ItemType.Explosive))
                {
                    continue;
                }
            }

            if (item.Holder) continue;

            if (item.Data.Id == "Item_Upgrader")
            {
                Upgraders.Add(item);
                continue;
            }
            
            if (item.isRemoveableAfterStage && !_maintainItemIds.Contains(item.Data.Id))
            {
                itemsToDestroy.Add(item);
            }
        }

        foreach (Item item in Upgraders)
        {
            RpcDeactiveUpgrader(item);
        }

        foreach (var item in itemsToDestroy)
        {
            item.Remove();
        }
    }


    [SerializeField]
    private float _slowOutDuration = 1;
    [SerializeField]
    private float _slowFactor = 0.2f;
    /// <summary>
    /// Hands the requested duration plus the serialized in and out durations and slow factor to the
    /// scene's DeadSlowEffecter.
    /// </summary>
    public void DeadSlowEffect(float duration)
    {
        NetworkSingleton<DeadSlowEffecter>.Instance.GoSlow(duration, _slowInDuration, _slowOutDuration, _slowFactor);
    }

    [ClientRpc]
    private void RpcDeactiveUpgrader(Item item)
    {
        item.gameObject.SetActive(false);
    }

    /// <summary>
    /// Server only: every living plant takes damage equal to its maximum health, marked as an
    /// execution with no attacker.
    /// </summary>
    private void ClearPlants()
    {
        if (NetworkServer.active == false) return;
        foreach (var living in EntityManager.Instance.LivingEntities)
        {
            if(living.EntityType.HasFlagNonAlloc(EntityType.Plant) == false) continue;
            
            living.TakeDamage(new AttackEvent()
            {
                attacker = null,
                damage = living.Stat.MaxHealth.Value,
                damageType = DamageType.Execution,
            });
        }
    }

    [SerializeField] private float _slowInDuration;
    
    /// <summary>
    /// Server only. Bounds go up locally and on clients, the boss spawns at (100, 100) and BossBind
    /// later moves it under bossController, and the damage statistics are copied so FindMVP
    /// measures only what was dealt during the fight.
    /// </summary>
    private void BossProductionGo()
    {
        if(NetworkServer.active == false) return;
        ActiveBound();
        RpcBoundActive();
        
        var bossBase = WaveManager.SpawnMonster(bossPrefab.Data.Id, new Vector3(100, 100, 0), SummonType.Monster, PingType.Boss).GetComponent<BossBase>();
        bossBase.BossWatch.SetWatchDir(_bossWatchDirection);

        if (bossBase.CurrentEntity.DeadProductionDirector)
        {
            bossBase.CurrentEntity.DeadProductionDirector.OnProductionEnd += OnProductionEnd;
        }

        // Unsubscribes itself so the MVP is picked and the music stopped only once per boss.
        void OnProductionEnd()
        {
            bossBase.CurrentEntity.DeadProductionDirector.OnProductionEnd -= OnProductionEnd;
            FindMVP();
            _bgmSoundObject?.StopSound(true, 0.5f);
        }
        
        // Copied value by value into a new dictionary so later damage updates leave the snapshot
        // unchanged.
        var keyValuePairs = GameStatistic.Statistics[StatisticType.Damage];
        _statisticsBeforeBoss = new Dictionary<int, float>();
        foreach (var pair in keyValuePairs)
        {
            _statisticsBeforeBoss.Add(pair.Key, pair.Value);
        }

        BossSetting(bossBase);
    }

    private Dictionary<int, float> _statisticsBeforeBoss;
    
    /// <summary>
    /// Picks the player whose damage grew most since the snapshot; a player missing from the
    /// snapshot counts from 0. Example: before {1: 100, 2: 50}, now {1: 160, 2: 150} gives deltas
    /// 60 and 100, so player 2 is MVP. Ties keep the first seen, and an empty table sends -1.
    /// </summary>
    private void FindMVP()
    {
        Dictionary<int, float> keyValuePairs = GameStatistic.Statistics[StatisticType.Damage];
        int maxId = -1;
        float maxDamage = float.MinValue;

        foreach (var keyValuePair in keyValuePairs)
        {
            int id = keyValuePair.Key;
            float currentValue = keyValuePair.Value;
        
            float beforeValue = _statisticsBeforeBoss != null && _statisticsBeforeBoss.ContainsKey(id) 
                ? _statisticsBeforeBoss[id] 
                : 0;
        
            float delta = currentValue - beforeValue;

            if (delta > maxDamage)
            {
                maxDamage = delta;
                maxId = id;
            }
        }
        
        RpcSetMVPAndShowMVP(maxId);
    }
    
    /// <summary>
    /// On each client: sets the MVP on the MVP cut animation holder when one exists, plays the MVP
    /// sound and starts that cut animation.
    /// </summary>
    [ClientRpc]
    private void RpcSetMVPAndShowMVP(int mvpId)
    {
        CutAniHolder_MVP Ani = MonoSingleton<CutAni>.Instance.CutAniHolerCollector.GetCutAniHolder(CutAniEnum.MVP) as CutAniHolder_MVP;

        if (Ani != null)
        {
            Ani.SetMVP(mvpId);
        }

        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.MVP,
            Volume = 1,
            IsRandomPitch = false,
            AudioType = AudioType.SFX,
        });
        
        CutAni.StartCutAni(CutAniEnum.MVP);
    }


    /// <summary>
    /// Server-side setup: the boss is paused, made invincible on its next stat initialization, the
    /// stop counter resets, pillars rise, every player is hidden and BossBind starts the intro on
    /// all clients. PlayableDirectorStopped later undoes the pause and the hiding.
    /// </summary>
    protected virtual void BossSetting(BossBase bossBase)
    {
        if (bossBase == null) return;
        OnBossSpawned?.Invoke();
        _bossBase = bossBase;
        bossBase.PauseBoss = true;

        // Runs once, on the first stat initialization after subscription, then unsubscribes.
        void OnStatInitialized()
        {
            bossBase.CurrentEntity.IsInvincible = true;
            bossBase.CurrentEntity.OnStatInitialized -= OnStatInitialized;
        }

        bossBase.CurrentEntity.OnStatInitialized += OnStatInitialized;
        
        _playableDirectorStopCount = 0;
        RpcAllPillarUp();
        PlayerManager.Players.ForEach(player =>
        {
            player.Player.IsHide.Active(this);
        });
        BossBind(bossBase);
    }

    /// <summary>
    /// isPlaying clears when the local director stops; safeIsPlaying clears only when
    /// RpcSendDirectorAllStopped reports that every human player has finished.
    /// </summary>
    [FormerlySerializedAs("IsPlaying")] public bool isPlaying;
    [FormerlySerializedAs("SafeIsPlaying")] public bool safeIsPlaying;

    [ClientRpc]
    private void RpcBoundActive()
    {
        ActiveBound();
    }

    [ClientRpc]
    private void RpcActivePillar(int pillarIndex)
    {
        _pillars[pillarIndex].Active();
    }

    [ClientRpc]
    private void RpcAllPillarUp()
    {
        foreach (Pillar pillar in _pillars)
        {
            pillar.Up();
        }
    }

    /// <summary>
    /// Runs on every client: parents the boss to bossController at the local origin, binds each
    /// timeline output track, adds this ring's camera size to the orthographic size calculator and
    /// plays the director.
    /// </summary>
    [ClientRpc]
    public void BossBind(BossBase bossBase)
    {
        BossProductionSupporter supporter = GetComponent<BossProductionSupporter>();
        if (supporter != null)
        {
            supporter.SetBossBase(bossBase);
        }
        
        isPlaying = true;
        safeIsPlaying = true;
        
        _bossBase = bossBase;
        OnClientBossBindedEvent?.Invoke(bossBase);
        // The director's asset must be a TimelineAsset, since its output tracks are enumerated
        // below.
        TimelineAsset timelineAsset = PlayableDirector.playableAsset as TimelineAsset;
        
        _bossBase.transform.SetParent(bossController);
        _bossBase.transform.localPosition = Vector3.zero;
        foreach (TrackAsset track in timelineAsset.GetOutputTracks())
        {
            BindTrack(track);
        }

        _bossBase.transform.localPosition = Vector3.zero;
        
        // The calculator is registered with this ring as its source, so OnDespawned and OnDestroy
        // can remove it with RemoveCalculatorFromSource.
        Define.CinemachineCamera?.OrthographicSizeValue.AddCalculator(new LocalCalculatedValue.Calculator(this, bossCameraSize));

        CinematicCanvas.Instance.ShowCinematicCanvas(ICinematicUI.CinematicUIType.Boss);
        
        PlayableDirector.Play();
    }

    /// <summary>
    /// A track named "Boss" drives the boss's Animator; a Cinemachine track drives the camera
    /// brain, and its clips named "Main Camera" or "VCam" get the shared camera through their
    /// exposed reference. Other tracks stay unbound here; subclasses can override to bind more.
    /// </summary>
    protected virtual void BindTrack(TrackAsset track)
    {
        if (track.name == "Boss")
        {
            PlayableDirector.SetGenericBinding(track, _bossBase.BossAnimator.Animator);
        }
        else if (track is CinemachineTrack)
        {
            if (Define.CinemachineCamera == null)
            {
                Debug.LogError("CinemachineCamera is not set in Define.");
                return;
            }
            
            PlayableDirector.SetGenericBinding(track, Define.CinemachineCamera.CinemachineBrain);
            foreach (TimelineClip clip in track.GetClips())
            {
                if (clip.displayName == "Main Camera" || clip.displayName == "VCam")
                {
                    CinemachineShot cameraClip = clip.asset as CinemachineShot;
                    if (cameraClip == null) continue;

                    PlayableDirector.SetReferenceValue(cameraClip.VirtualCamera.exposedName, Define.CinemachineCamera);
                }
            }
        }
    }
    
    /// <summary>
    /// Pool hook: re-subscribes to the day cycle without duplicating, rewinds the timeline,
    /// preloads the listed prefabs and registers with the container. Clients always register this
    /// ring; the server registers it only when the container has none.
    /// </summary>
    public virtual void OnSpawned()
    {
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnStatusChanged;
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged += OnStatusChanged;
        }
        PlayableDirector.time = 0;
        foreach (var preLoadData in preLoadPrefabs)
        {
            PoolManager.Preload(preLoadData.prefab, preLoadData.count);
        }
        if (MonoSingleton<BossRingContaner>.Instance.CurrentBossRing == null)
        {
            MonoSingleton<BossRingContaner>.Instance.ClientSetBossRing(this);
        }
        if (!NetworkServer.active)
        {
            MonoSingleton<BossRingContaner>.Instance.ClientSetBossRing(this);
        }
    }

    /// <summary>
    /// Removes the day-cycle handler and this ring's camera size calculator before the ring returns
    /// to the pool.
    /// </summary>
    public virtual void OnDespawned()
    {
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnStatusChanged;
        }

        Define.CinemachineCamera?.OrthographicSizeValue.RemoveCalculatorFromSource(this);
    }

    private void OnDestroy()
    {
        if (NetworkSingleton<DayCycleManager>.IsExist)
        {
            NetworkSingleton<DayCycleManager>.Instance.OnStatusChanged -= OnStatusChanged;
        }
        Define.CinemachineCamera?.OrthographicSizeValue.RemoveCalculatorFromSource(this);
    }

    /// <summary>
    /// Starts the boss sequence at once, without the night or pillar checks.
    /// </summary>
    public void OnFloorReady()
    {
        OnStatusChanged(true);
    }

    /// <summary>
    /// With true, shows the current boss's localized name, or nothing when no boss entity is bound;
    /// false always hides it.
    /// </summary>
    public void OnShowHideBossName(bool show)
    {
        if (show)
        {
            if (_bossBase == null) return;
            if (_bossBase.CurrentEntity == null) return;

            Entity entity = _bossBase.CurrentEntity;

            if (entity?.Data != null)
                CinematicCanvas.Instance.ShowBossName(LanguageManager.Text(entity.Data.Name));
        }
        else
        {
            CinematicCanvas.Instance.HideBossName();
        }
    }
    
    /// <summary>
    /// One prefab and how many instances of it OnSpawned preloads into the pool.
    /// </summary>
    [Serializable]
    public struct PreLoadData {
        [FormerlySerializedAs("Prefab")] public GameObject prefab;
        [FormerlySerializedAs("Count")] public int count;
    }
}
