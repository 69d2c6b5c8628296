/*
 * Runs the fist boss: a three-way state decides which skills may be picked, and a counter forces a
 * rampage shot after a random number of other skills. During shots, skill progress fades the
 * muzzles in, and at 0.9 progress the boss goes hot. A server loop pushes nearby grounded items
 * away while the boss is grounded. Being hit by a muzzle item breaks that item and makes the boss
 * groggy. State and item pushing change only on the server, and clients get visuals and sounds
 * through RPCs.
 */
using Steam;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using Random = UnityEngine.Random;

public class MrFistBoss : BossBase
{
    private static readonly int IsNoMuzzleHash = Animator.StringToHash("IsNoMuzzle");
    public enum FistState
    {
        Normal,
        IsHot,
        IsNoMuzzle,
    }

    /// <summary>
    /// Written only through SetCurState, which does nothing off the server.
    /// </summary>
    private FistState _curState;
    public FistState CurState => _curState;
    public bool IsHot => _curState == FistState.IsHot;
    public bool IsNoMuzzle => _curState == FistState.IsNoMuzzle;

    private FistCenterDeadMove _fistCenterDeadMove;

    protected void CheckDeadMove()
    {
        // Looked up once and then cached. If no child has the component it stays null, and the
        // death handler's ?. skips the dead move.
        if (_fistCenterDeadMove == null)
        {
            _fistCenterDeadMove = GetComponentInChildren<FistCenterDeadMove>();
        }
    }

    public virtual void SetCurState(FistState state)
    {
        if (!NetworkServer.active) return;
        _curState = state;
        // The animator only tells the no-muzzle state apart: 1 for IsNoMuzzle, 0 for both Normal
        // and IsHot.
        BossAnimator.SetFloat(IsNoMuzzleHash, state == FistState.IsNoMuzzle ? 1 : 0);
    }

    protected override void ResetBoss()
    {
        base.ResetBoss();
        CheckDeadMove();
        
        // Each handler is removed before it is added, so calling ResetBoss again does not stack
        // duplicate subscriptions on the same skill.
        foreach (var skill in BossSkills)
        {
            if (skill is MrFist_Slap slap)
            {
                slap.OnGroundedChange -= OnGroundedChange;
                slap.OnGroundedChange += OnGroundedChange;
            }

            if (skill is BossSkill_Smash slam)
            {
                slam.OnGroundedChange -= OnGroundedChange;
                slam.OnGroundedChange += OnGroundedChange;
            }

            if (skill is MrFist_Rage rage)
            {
                rage.OnGroundedChange -= OnGroundedChange;
                rage.OnGroundedChange += OnGroundedChange;
            }
        }
    }

    protected void OnGroundedChange(bool value)
    {
        // Landing restarts the push loop, which cancels any loop already running. Leaving the
        // ground cancels it.
        if (value)
        {
            ItemThrowTask().Forget();
        }
        else
        {
            StopItemThrowTask();
        }
    }

    #region ShotPoint

    [SerializeField] private List<Transform> _shotTransforms;
    private Transform _previousShotTransform;
    /// <summary>
    /// The first shot point whose object is active in the hierarchy. It is null when the list is
    /// null or none are active, which is why callers check for null first.
    /// </summary>
    public Transform ShotTransform => _shotTransforms?.FirstOrDefault(x => x.gameObject.activeInHierarchy);

    #endregion

    #region Muzzle

    [SerializeField] private List<GameObject> _muzzles = new();
    /// <summary>
    /// Random.Range with ints excludes the maximum, so 3 and 5 give a threshold of 3 or 4.
    /// </summary>
    [SerializeField] private int _minRampageCount = 3;
    [SerializeField] private int _maxRampageCount = 5;

    private int _attackCount;
    private int _randomRampageCount;
    [SerializeField] private string _muzzleItemHash = "Item_FistMuzzle";
    private List<Renderer> _muzzleRenderers = new();

    protected override void Awake()
    {
        base.Awake();
        CurrentEntity.OnTakeDamageByItemEvent += OnTakeDamageByItem;
        // One renderer per muzzle, captured once. SetOpacity later writes through these renderers.
        _muzzleRenderers = _muzzles.Select(x => x.GetComponent<Renderer>()).ToList();
        SetOpacity(0);
        // On server death, starts the dead move and turns the watch away from the world bound
        // centre with zero duration.
        CurrentEntity.OnServerDeadEvent += (_ =>
        {
            _fistCenterDeadMove?.StartDeadMove();
            BossWatch.SetWatchDir(transform.position - (Vector3)WorldBound.Center, 0, Ease.Linear);
        });
    }

    public override void OnDead(AttackEvent attackEvent)
    {
        base.OnDead(attackEvent);
        SpawnDeadParticles();
    }

    [ClientRpc]
    private void SpawnDeadParticles()
    {
        
    }

    public override void OnSpawned()
    {
        base.OnSpawned();
        ResetShotCount();
        ResetRampageCount();
        ClientOnOffMuzzle(true);
        SetCurState(FistState.Normal);
        ItemThrowTask().Forget();
    }

    private void SetOpacity(float value)
    {
        foreach (var item in _muzzleRenderers)
        {
            // Renderer.material gives each renderer its own material instance, so opacity changes
            // here do not touch the shared asset.
            item.material.SetFloat("_Opacity", value);
        }
    }

    private void ResetShotCount()
    {
        SetOpacity(0);
    }

    private void ResetRampageCount()
    {
        _attackCount = 0;
        // The threshold is 3 or 4, or 12 or 16 in phase 2.
        _randomRampageCount = Random.Range(_minRampageCount, _maxRampageCount);
        if (CurrentPhase == 2)
        {
            _randomRampageCount *= 4;
        }
    }

    protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        // Ending a rampage shot draws a new threshold and zeroes the count. Every other skill adds
        // one toward that threshold.
        if (bossSkillHolder is MrFist_RampageShot3)
        {
            ResetRampageCount();
        }

        else
        {
            _attackCount++;
        }

        base.OnSkillEnd(bossSkillHolder);
        // Cleared after every skill, so the next shot's opacity starts from zero.
        SkillProgress = 0;
    }

    public void StopItemThrowTask()
    {
        if (!NetworkServer.active) return;
        // Cancelling makes the loop's pending wait throw, which ends the loop.
        _itemThrowCancellationTokenSource?.Cancel();
        _itemThrowCancellationTokenSource = null;
    }

    private CancellationTokenSource _itemThrowCancellationTokenSource;

    public async UniTask ItemThrowTask()
    {
        if (!NetworkServer.active) return;
        // Cancelling the previous source keeps a single loop running. Linking to
        // destroyCancellationToken also ends the loop when the object is destroyed.
        _itemThrowCancellationTokenSource?.Cancel();
        _itemThrowCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(destroyCancellationToken);

        while (!_itemThrowCancellationTokenSource.IsCancellationRequested)
        {
            foreach (var item in ItemManager.GetItemsInRange(transform.position, 2))
            {
                // Player items, items that ignore pushes and airborne items are left alone.
                if (item.isPlayerItem || item.IgnorePush || !item.IsGrounded) continue;
                var dir = (Vector2)item.transform.position - (Vector2)transform.position;
                // The item is thrown 2 units further out along the line from the boss. For
                // example, an item at offset (1,0) is sent to offset (3,0). An item exactly at the
                // boss's position has a zero direction and is thrown to where it already is.
                item.ThrowToPoint((Vector2)item.transform.position + dir.normalized * 2);
            }

            // Polls every 0.1 seconds. This is also where cancellation takes effect.
            await UniTask.WaitForSeconds(0.1f, cancellationToken: _itemThrowCancellationTokenSource.Token);
        }
    }

    #endregion

    /// <summary>
    /// Set from outside during shooting skills and used directly as muzzle opacity, 0 to 1.
    /// </summary>
    public float SkillProgress = 0;

    public void OnShotBullet()
    {
        if (!NetworkServer.active) return;

        // Opacity is sent before the shot-point check, so the muzzles fade in even without a shot
        // point.
        RpcSetOpacity(SkillProgress);

        if (ShotTransform == null) return;

        RpcPlayShootSound(ShotTransform.position);
        // Once progress reaches 0.9, the shot overheats the muzzle.
        if (SkillProgress < 0.9f) return;

        GoMuzzleOut();
    }

    public virtual void GoMuzzleOut()
    {
        if (ShotTransform == null) return;
        // The hot state limits skill choice to CreateMuzzle or MuzzleOut, and the skill that was
        // running is stopped.
        SetCurState(FistState.IsHot);
        RpcExplodeEffect(ShotTransform.position);
        BeforeSkill?.StopSkill();
    }

    [ClientRpc]
    private void RpcPlayShootSound(Vector2 pos)
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Fist_Shoot,
            Volume = 0.2f,
            MinDistance = 5,
            MaxDistance = 20,
            Position = pos,
            IsRandomPitch = true,
        });
    }

    [ClientRpc]
    private void RpcSetOpacity(float value)
    {
        SetOpacity(value);
    }

    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target,
        bool ignoreTargetRange = false)
    {
        var defaultCondition = base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);

        // In phase 1 with rage available, only BossSkill_Rage may be chosen, and it skips the base
        // condition.
        if (IsRageAble && CurrentPhase == 1)
        {
            if (skillHolder is BossSkill_Rage) return true;
            if (skillHolder is not BossSkill_Rage) return false;
        }

        // While hot or without a muzzle, only the muzzle skills are allowed, and they still need
        // the base condition.
        if (_curState != FistState.Normal)
        {
            if (skillHolder is MrFist_CreateMuzzle or MrFist_MuzzleOut)
            {
                return defaultCondition;
            }

            return false;
        }

        // With a threshold of 4, after four ordinary skill ends the rampage shot is forced,
        // ignoring the base condition, and everything else is blocked.
        if (_attackCount >= _randomRampageCount)
        {
            if (skillHolder is MrFist_RampageShot3)
            {
                return true;
            }

            return false;
        }

        // Below the threshold, the rampage shot is never chosen.
        if (skillHolder is MrFist_RampageShot3)
        {
            return false;
        }

        return defaultCondition;
    }

    public void SpawnItem()
    {
        if (NetworkServer.active && ShotTransform != null) 
            Database.Search<Data.Items.Item>(_muzzleItemHash).Spawn(ShotTransform.position);
    }

    private void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
    {
        // Only the two muzzle item ids count. The item is broken with 1 damage credited to the
        // original attacker, and the boss goes groggy.
        if (item.Data.Id == "Item_FistMuzzle" || item.Data.Id == "Item_LaserFistMuzzle")
        {
            item.GetComponent<BreakHandle>().OnBreak(new AttackEvent(attackEvent.attacker, 1, default, default, 0));
            GoGoGroggy();
            RpcGroggyEffect(item.itemSpriteTransform.position);
        }
    }

    [ClientRpc]
    private void RpcGroggyEffect(Vector2 pos)
    {
        SoundManager.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Boss_Groggy,
            Volume = 1.5f,
            MinDistance = 10,
            MaxDistance = 20,
            Position = pos,
            IsRandomPitch = false,
        });
        
        // The groggy effect plays at the boss, and the break effect plays at the struck item's
        // sprite.
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_groggyEffectPrefab, transform.position, default);
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_maceHeadBreakEffectPrefab, pos, default);
    }

    [SerializeField] private GameObject _groggyEffectPrefab;
    [SerializeField] private GameObject _maceHeadBreakEffectPrefab;
    [SerializeField] private GameObject _explodeEffectPrefab;

    [ClientRpc]
    private void RpcExplodeEffect(Vector2 pos)
    {
        var explodeEffect =
            NetworkSingleton<EffectManager>.Instance.CreateEffect(_explodeEffectPrefab, pos, default);
        explodeEffect.transform.localScale = Vector3.one;
    }

    [ClientRpc]
    public void RpcOnOffMuzzle(bool isOn)
    {
        // The pop sound plays only when turning muzzles off, at the shot point or at the origin if
        // there is none.
        if (!isOn)
        {
            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Moldy_MacePop,
                Volume = 1.5f,
                MinDistance = 10,
                MaxDistance = 20,
                Position = ShotTransform?.position ?? default,
                IsRandomPitch = false,
            });
        }
        ClientOnOffMuzzle(isOn);
    }
    
    /// <summary>
    /// Runs on clients through RpcOnOffMuzzle, and directly on spawn.
    /// </summary>
    private void ClientOnOffMuzzle(bool isOn)
    {
        if (isOn)
        {
            ResetShotCount();
        }
        else if (ShotTransform != null)
        {
            // The active shot point is stored before the muzzles are deactivated, so reactivation
            // can play its sound at the last known spot.
            _previousShotTransform = ShotTransform;
        }

        _muzzles.ForEach(x => x.SetActive(isOn));
        
        // No activation sound plays until the muzzles have been turned off at least once.
        if (isOn && _previousShotTransform != null)
        {
            SoundManager.Instance.PlaySound(new SoundData
            {
                SoundEnum = SoundEnum.Moldy_MaceActivePop,
                Volume = 0.8f,
                MinDistance = 10,
                MaxDistance = 20,
                Position = _previousShotTransform.position,
                IsRandomPitch = false,
            });
        }

        // Opacity is cleared whether the muzzles turn on or off, and each toggle shakes the
        // camera.
        SetOpacity(0);
        ShakeCamera.Instance.GoShake(1, 0.3f);
    }

    protected override void UnlockBossAchievement()
    {
        base.UnlockBossAchievement();
        Achievements.ACH_KingSlayer.Unlock();
    }
}
