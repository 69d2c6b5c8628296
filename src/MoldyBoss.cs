/*
 * Runs a networked boss with a detachable mace head and a multi-barrel missile launcher. Completed
 * mace smashes are counted until they unlock a spin attack, and finishing a spin locks it again.
 * MaceHeadEscape and NewMaceHead detach and reattach the head on clients, and on escape the server
 * also spawns a mace head item. When that item hits the boss, the boss breaks it and goes groggy.
 * Each missile picks a barrel, shows a circular warning sized from the homing missile skill, and
 * on landing explodes with area damage and camera shake. Death cancels the missile loop, and the
 * end of the death animation spawns a handle item.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Data.Items;
using CyvaVan.Data;
using Mirror;
using UnityEngine;
using UnityEngine.Rendering;
using ZLinq;

public class MoldyBoss : BossBase
{
    #region Hash
    private static readonly int AttackSpeedHash = Animator.StringToHash("AttackSpeed");
    [SerializeField] private Animator _missileLuncherAnimator;
    private static readonly int Shot1Hash = Animator.StringToHash("Shot1");
    private static readonly int Shot2Hash = Animator.StringToHash("Shot2");
    private static readonly int OpenHash = Animator.StringToHash("Open");
    #endregion

    
    #region Pattern
    /// <summary>
    /// Counts finished smashes while spin is locked. Reaching _maceSmashMaxCount (default 5) resets
    /// the count to 0 and unlocks spin.
    /// </summary>
    private int _maceSmashCount = 0;
    [SerializeField] private int _maceSmashMaxCount = 5;
    private bool _canSpinAttack;
    /// <summary>
    /// Starts true because the boss begins with its head attached.
    /// </summary>
    private bool _hasMaceHead = true;
    #endregion

    #region Skill

    public bool CanSpinAttack => _canSpinAttack;
    public bool HasMaceHead => _hasMaceHead;
    
    // 왼쪽 묶은 사슬 + 오른쪽 쇠뭉치 머리 + 중심에 존재하는 몰디 보스
    // 의 중간쯤이 회전 중심임.
    private Vector3 _centerOfShotLocalPos;
    [SerializeField] private Transform _maceHeadTransform;
    
    [SerializeField] private Transform _maceHandleEffectTransform;
    [SerializeField] private GameObject _maceHandleEffectPrefab;
    
    [SerializeField] private List<Transform> _shotTransforms;
    
    // Y 축의 희생, 스킬의 Scale은 변하지 않게 됨.
    [SerializeField] private float _floorAngle;

    [SerializeField] private Effect _explosionEffect;
    [SerializeField] private GameObject _groggyEffectPrefab;
    
    [SerializeField] private GameObject _maceHeadBreakEffectPrefab;
    #endregion
    
    private CancellationTokenSource _missileCancellationTokenSource;
    [SerializeField] private ItemHolderEntitySpawner _itemHolderEntitySpawner;

    public MoldyDeadMove MoldyDeadMove;

    private float _lastShotTime;
    /// <summary>
    /// Vertical squash factor for circles drawn on the floor, equal to |cos(_floorAngle)|. For
    /// example, 60 degrees gives 0.5, so warnings and damage areas are half as tall as they are
    /// wide.
    /// </summary>
    private float YRatio =>  Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));

    /// <summary>
    /// Found on each access by scanning BossSkills for the first homing missile skill. Its
    /// SkillScale sizes missile warnings, damage and explosion effects.
    /// </summary>
    private BossSkillHolder HomingMissileSkill =>
        BossSkills.FirstOrDefault(x => x is BossSkill_HomingMissile);
    
    public ItemHolderEntitySpawner ItemHolderEntitySpawner => _itemHolderEntitySpawner;

    protected override void Awake()
    {
        base.Awake();
        MoldyDeadMove = GetComponentInChildren<MoldyDeadMove>();
        #region Attack Speed Sync
        // Subscribed only on the server, which owns the animator speed parameter. The event
        // reports only changes, so OnStartClient and ResetBoss push the current value.
        if (NetworkServer.active)
        {
            CurrentEntity.Stat.AttackSpeed.OnValueChanged += OnAttackSpeedChanged;
        }
        #endregion

        // Transform들의 Local Position의 평균.
        _centerOfShotLocalPos = _shotTransforms.Select(x => (Vector2)x.localPosition).Aggregate((x, y) => x + y) / _shotTransforms.Count;
        // Item hits are what start the groggy break sequence in OnTakeDamageByItem.
        CurrentEntity.OnTakeDamageByItemEvent += OnTakeDamageByItem;

        // The handle item is spawned after the death animation finishes, not at the moment of
        // death.
        CurrentEntity.OnDeadAnimationEndEvent += DeadSpawnItem;
    }

    private SortingGroup _holderSortingGroup;
    private SpriteRenderer _weaponHeadSpriteRenderer;

    private void Update()
    {
        // While a holder group is set, its sorting order follows the weapon head renderer's order
        // each frame.
        if (_holderSortingGroup != null)
        {
            _holderSortingGroup.sortingOrder = _weaponHeadSpriteRenderer.sortingOrder;
        }

        // Closes the launcher 0.5 s after FindClosestShotTransform last opened it and stamped
        // _lastShotTime.
        if (_lastShotTime + 0.5f < Time.time)
        {
            _missileLuncherAnimator.SetBool(OpenHash, false);
        }
    }

    [Command(requiresAuthority = false)]
    // Boss는 시작부터 있는게 아님.
    // Client Authority
    public void CmdOnAttackPlayer(Player player)
    {
        // Gives the player's current item to a holder entity from the spawner and flags that
        // holder as fixed-holding. Each early return skips this when the player is dead, no
        // spawner is assigned or no holder is free.
        if (player.IsDead) return;
        if (ItemHolderEntitySpawner == null) return;
        
        var itemHolderEntity = ItemHolderEntitySpawner.GetHolder();
        if (itemHolderEntity == null) return;
        
        itemHolderEntity.ItemHolder.NetworkfixHoldingItem = true;
        itemHolderEntity.ItemHolderController.PickUpItem(player.Item);
    }

    private void OnTakeDamageByItem(AttackEvent attackEvent, Item item)
    {
        // Only the mace head item reacts here. Its BreakHandle takes a 1-damage hit from the same
        // attacker, the boss goes groggy, and clients play sound and effects at the item's sprite
        // position.
        if (item.Data.Id == "Item_MaceHead")
        {
            var breakHandle = item.GetComponent<BreakHandle>();
            breakHandle.OnBreak(new AttackEvent(attackEvent.attacker, 1, Vector2.zero, Vector2.zero));
                
            GoGroggy().Forget();
            RpcGroggyEffect(item.itemSpriteTransform.position);
        }
    }

    [ClientRpc]
    public void NewMaceHead()
    {
        // Runs on each client, and BossSkill_CreateStoneMace sends it after its attack time.
        MaceHeadActive(true);
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Moldy_MaceActivePop,
            Volume = 2,
            MinDistance = 6,
            MaxDistance = 16,
            Position = _maceHeadTransform.position,
            IsRandomPitch = false
        });
    }
    
    [ClientRpc]
    public void MaceHeadEscape()
    {
        MaceHeadActive(false);
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Moldy_MacePop,
            Volume = 1,
            MinDistance = 6,
            MaxDistance = 16,
            Position = _maceHeadTransform.position,
            IsRandomPitch = false
        });
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_maceHandleEffectPrefab.gameObject,
            _maceHandleEffectTransform.position, Vector2.zero);
        // Sound and visuals run on every client, while the early return keeps the movement lock
        // and the item spawn on the server.
        if (!NetworkServer.active) return;
        LockMove = true;
        SpawnItem();
    }
    
    private void MaceHeadActive(bool active)
    {
        // Keeps the visible head and _hasMaceHead in step. HasMaceHead decides whether the stone
        // mace skill can be used.
        _maceHeadTransform.gameObject.SetActive(active);
        _hasMaceHead = active;
    }

    private void SpawnItem()
    {
        // Spawns the item whose id OnTakeDamageByItem reacts to.
        var item = Database.Search<Data.Items.Item>("Item_MaceHead");
        item.Spawn(_maceHeadTransform.position, Quaternion.identity, float.NaN);
    }
    
    [SerializeField] private Transform _deadItemSpawnTransform;
    private void DeadSpawnItem()
    {
        if (NetworkServer.active == false) return;
        var item = Database.Search<Data.Items.Item>("Item_MiniMoldyMaceHandle");
        // The dispenser faces +x when the boss watches left and -x otherwise.
        item.Spawn(_deadItemSpawnTransform.position, Quaternion.identity, float.NaN).
            GetComponent<MaceDispenser>().SetWatchDirRpc(new Vector2(BossWatch.IsWatchingLeft ? 1f : -1f, 0f));
    }
    public override void OnDead(AttackEvent attackEvent)
    {
        base.OnDead(attackEvent);
        // Ends the missile loop's pending wait. The null lets a later ShotBulletLoop skip
        // cancelling an old source.
        _missileCancellationTokenSource?.Cancel();
        _missileCancellationTokenSource = null;
    }

    public override void OnStartClient()
    {
        base.OnStartClient();
        // Only a host passes this check, so it sets the initial attack speed on the animator it
        // also serves.
        if (NetworkServer.active)
        {
            BossAnimator.SetFloat(AttackSpeedHash, CurrentEntity.Stat.AttackSpeed.Value);
        }
    }

    #region Animation Callback
    
    private void OnAttackSpeedChanged(float oldValue, float newValue)
    {
        if (NetworkServer.active)
        {
            BossAnimator.SetFloat(AttackSpeedHash, newValue);
        }
    }

    protected override void ResetBoss()
    {
        base.ResetBoss();
        if (NetworkServer.active)
        {
            // Re-applies the current attack speed, because a reset may not raise OnValueChanged.
            BossAnimator.SetFloat(AttackSpeedHash, CurrentEntity.Stat.AttackSpeed.Value);
        }
    }

    #endregion

    private async UniTask ShotBulletLoop()
    {
        // Cancels any earlier loop, then links the new source to the object's destroy token so
        // destroying the boss also ends it.
        _missileCancellationTokenSource?.Cancel();
        _missileCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(this.destroyCancellationToken);

        // There is no exit condition: the loop ends only when its wait is cancelled by OnDead, a
        // new loop or destruction.
        while (true)
        {
            await UniTask.WaitForSeconds(1, cancellationToken: _missileCancellationTokenSource.Token);

            var target = SearchTarget.Search(false);
            // A tick with no target, or while groggy, is skipped and the next try comes one second
            // later.
            if (target == null || MonsterStateController.HasState(MonsterState.Groggy))
            {
                continue;
            }
        
            ShotBulletToTarget(target.transform.position, Vector2.zero);
        }
    }


    protected override bool UseSkill()
    {
        return base.UseSkill();
    }

    protected override void OnSkillEnd(BossSkillHolder bossSkillHolder)
    {
        base.OnSkillEnd(bossSkillHolder);
        // Smashes count only while spin is locked. With a max of 5, the fifth smash unlocks spin
        // and resets the count, and finishing a spin locks it again.
        if (bossSkillHolder is BossSkill_MaceSmash && !_canSpinAttack)
        {
            _maceSmashCount++;
            if (_maceSmashCount >= _maceSmashMaxCount)
            {
                _maceSmashCount = 0;
                _canSpinAttack = true;
            }
        } 
        else if (bossSkillHolder is BossSkill_MaceSpin)
        {
            _canSpinAttack = false;
        }
    }

    #region Pattern

    public void ShotBulletToTarget(Vector2 targetPos, Vector2 offsetPos)
    {
        // offsetPos, not the target, picks the barrel. With a zero offset the barrel nearest the
        // launcher center wins. This call also plays the barrel animation and opens the launcher.
        var closestShot = FindClosestShotTransform(offsetPos);

        var realTargetPos = offsetPos + targetPos;
        var distance = Vector2.Distance(closestShot.position, realTargetPos);
        // Flight time grows with distance, so a 10-unit shot takes 0.45 + 10 × 0.05 = 0.95 s. The
        // warning circle lasts the same time.
        var time = 0.45f + distance * 0.05f;
        var missile = NetworkSingleton<BulletManager>.Instance
            .CreateBullet((Vector2)closestShot.position, realTargetPos, BulletType.MoldyHomingMissileBullet,
                distance, time, new AttackEventBuilder(CurrentEntity).Build()) as MoldyMissileBullet;
        // The bullet reports its landing position to OnBulletExplode when it ends.
        missile.OnEnd = OnBulletExplode;
            
        NetworkSingleton<WarningRangeManager>.Instance
            .GetWarningRange(WarningType.Circle, realTargetPos, realTargetPos, time,
                HomingMissileSkill.SkillScale/2, true, YRatio);
    }

    private void OnBulletExplode(Vector2 targetPos)
    {
        RpcCreateEffect(targetPos);
        // Uses the same radius, half of SkillScale, and the same YRatio as the warning circle, so
        // the damaged area matches the shown warning.
        HomingMissileSkill
            .RpcAttackInRangePosition(HomingMissileSkill.SkillScale / 2f, targetPos, YRatio, true, DamageType.Explosion);
        RpcShake(0.2f, 0.2f);
    }
     
    #endregion

    [ClientRpc]
    private void RpcGroggyEffect(Vector2 pos)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Boss_Groggy,
            Volume = 1.5f,
            MinDistance = 10,
            MaxDistance = 20,
            Position = pos,
            IsRandomPitch = false
        });
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_groggyEffectPrefab, transform.position, Vector2.zero);
        NetworkSingleton<EffectManager>.Instance.CreateEffect(_maceHeadBreakEffectPrefab, pos, Vector2.zero);
    }

    [ClientRpc]
    private void RpcShake(float power, float time)
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(power, time);
    }
    
    [ClientRpc]
    private void RpcCreateEffect(Vector3 pos)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Explosion,
            Volume = UnityEngine.Random.Range(0.1f, 0.25f),
            MinDistance = 2,
            MaxDistance = 8,
            Position = pos,
            IsRandomPitch = true,
        });
        if (_explosionEffect != null)
        {
            var effect = NetworkSingleton<EffectManager>.Instance.CreateEffect(_explosionEffect.gameObject,
                pos, Vector2.zero);
            // Scales with the homing skill's SkillScale, with y flattened to 0.7.
            effect.transform.localScale = new Vector3(1, 0.7f, 1) * HomingMissileSkill.SkillScale;
        }
    }

    private Transform FindClosestShotTransform(Vector2 targetPos)
    {
        Transform result = null;
        var minDistance = float.MaxValue;
        // Shifts the averaged local barrel offset by the first barrel's parent world position to
        // get a world-space center.
        var center = _centerOfShotLocalPos + _shotTransforms[0].parent.position;
        foreach (var shotTransform in _shotTransforms)
        {
            // Compares each barrel's offset from the center with targetPos, so targetPos acts as
            // an offset rather than a world point. Because of the strict <, a tie keeps the
            // earlier barrel.
            var distance = Vector2.Distance(shotTransform.position - center, targetPos);
            if (distance < minDistance)
            {
                minDistance = distance;
                result = shotTransform;
            }
        }
        // Stamped here so Update keeps the launcher open for 0.5 s after each shot.
        _lastShotTime = Time.time;
        if (result == _shotTransforms[0])
        {
            _missileLuncherAnimator.SetTrigger(Shot1Hash);
        }
        else if (result == _shotTransforms[1])
        {
            _missileLuncherAnimator.SetTrigger(Shot2Hash);
        }
        
        _missileLuncherAnimator.SetBool(OpenHash, true);

        return result;
    }

    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        // With no target, only the mace spin may proceed, which matches CheckTargetExist always
        // reporting a target for it.
        if (target == null)
        {
            if (skillHolder is BossSkill_MaceSpin)
            {
                return true;
            }
            return false;
        }
        return base.CheckSkillCondition(skillHolder, target, ignoreTargetRange);
    }

    protected override bool CheckTargetExist(BossSkillHolder x)
    {
        if (x is BossSkill_MaceSpin)
        {
            return true;
        }
        
        // 가장 긴 검색은 Target을 찾는 시간임.
        if (SearchTarget.Search(x.Data.SkillTargetType, false, x.TargetType, false) != null)
        {
            return true;
        }
        return false;
    }

    protected override void UnlockBossAchievement()
    {
        base.UnlockBossAchievement();
        // Also unlocks the Steam achievement after the base unlock.
        Steam.Achievements.ACH_Demolded.Unlock();
    }
}
