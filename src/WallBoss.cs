/*
 * Drives the wall boss. A three-state mode gates which skills CheckSkillCondition allows: groggy,
 * a reset or enough wall-push attacks switch it to AfterGroggy, and outside callers set Normal or
 * AfterFailMission. On reset the boss finds or spawns the ring carrying the WallBossController and
 * registers itself with it. The server writes the synced RealMoveDirection, and every peer eases a
 * local animation direction toward it in FixedUpdate to feed the MoveX/MoveY floats. It also wires
 * its child chain controllers, picks the nearest chain anchor for a position, and spawns
 * _deadPrefab into the underworld floor on death.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Data;
using Mirror;
using UnityEngine;

public class WallBoss : BossBase
{
    private static readonly int MoveXHash = Animator.StringToHash("MoveX");
    private static readonly int MoveYHash = Animator.StringToHash("MoveY");
    
    public WallBossController WallBossController;
    
    [SerializeField] private BossRing _wallBossRingPrefab;
    [SerializeField] private int _maxWallPushAttackCount = 3;
    /// <summary>
    /// Counts wall-push attacks; when it reaches _maxWallPushAttackCount (default 3), it drops back
    /// to 0 and the boss switches to AfterGroggy.
    /// </summary>
    private int _wallPushAttackCount = 0;
    
    [SerializeField] private GameObject _deadPrefab;

    /// <summary>
    /// Synced from the server, and only server-side code here writes it.
    /// </summary>
    [SyncVar]
    public Vector2 RealMoveDirection;
    private Vector2 _animationMoveDirection;

    /// <summary>
    /// With a 0.02 s fixed step, each FixedUpdate closes 10% of the gap between the animation
    /// direction and the real one.
    /// </summary>
    private float _lerpSpeed = 5f;

    [SerializeField] private List<Transform> _chainTargets = new();

    private enum WallBossState
    {
        Normal,
        AfterGroggy,
        AfterFailMission
    }

    private WallBossState _currentState = WallBossState.Normal;

    protected override void Awake()
    {
        base.Awake();
        
        // Passing true includes inactive chains, so disabled chain controllers also get the
        // back-reference.
        var chains = GetComponentsInChildren<WallBossChainController>(true);
        foreach (var chain in chains)
        {
            chain.WallBoss = this;
        }
    }

    public void DeActiveAllChains(bool release)
    {
        var chains = GetComponentsInChildren<WallBossChainController>(true);
        foreach (WallBossChainController chain in chains)
        {
            chain.ClientDeactivateChain(release);
        }
    }
    
    protected override void ResetBoss()
    {
        WallBossController = FindFirstObjectByType<WallBossController>();
        if (WallBossController == null)
        {
            // With no controller in the scene, the ring is taken from the network pool and the
            // scene is searched again for the controller it brings.
            NetworkPoolManager.Get(_wallBossRingPrefab);
            WallBossController = FindFirstObjectByType<WallBossController>();
        }

        WallBossController.SetBoss(this);
        if (NetworkServer.active)
        {
            RealMoveDirection = Vector2.down;
        }

        _animationMoveDirection = Vector2.down;
        _wallPushAttackCount = 0;
        // A reset leaves the boss in AfterGroggy, so only the jump-escape skill passes until the
        // state changes; the base reset runs last.
        SetAfterGroggy();
        base.ResetBoss();
    }

    [ClientRpc]
    public void ForceChangeDirection(Vector2 direction)
    {
        if (NetworkServer.active)
        {
            // The direction is normalized so the animator floats stay within unit range, and
            // clients snap the animation direction here instead of easing into it.
            RealMoveDirection = direction.normalized;
        }
        _animationMoveDirection = direction.normalized;
    }

    private void FixedUpdate()
    {
        _animationMoveDirection = Vector2.Lerp(_animationMoveDirection, RealMoveDirection, Time.fixedDeltaTime * _lerpSpeed);
        BossAnimator.Animator.SetFloat(MoveXHash, _animationMoveDirection.x);
        BossAnimator.Animator.SetFloat(MoveYHash, _animationMoveDirection.y);
    }

    public override void MoveToDeadPosition()
    {
        GameObject dead = PoolManager.Get(_deadPrefab, transform.position, Quaternion.identity);
        NetworkSingleton<Floor.Underworld>.Instance.RegisterObject(dead);

        base.MoveToDeadPosition();
    }

    public override void OnDead(AttackEvent attackEvent)
    {
        base.OnDead(attackEvent);

        if (WallBossController != null)
        {
            WallBossController.RemoveAllThings(false);
        }
    }

    public void OnWallPushAttack()
    {
        _wallPushAttackCount++;
        if (_wallPushAttackCount >= _maxWallPushAttackCount)
        {
            _wallPushAttackCount = 0;
            SetAfterGroggy();
        }
    }

    public override async UniTask GoGroggy()
    {
        OnGroggy();

        await GroggyWait(GroggyTime);

        OnGroggyEnd();

        // A 0.5 s pause, cancellable through the groggy token, comes before the groggy state is
        // removed and movement and attacks resume.
        await UniTask.WaitForSeconds(0.5f, delayTiming: PlayerLoopTiming.Update, cancellationToken: GroggyCancellationTokenSource.Token);
            
        MonsterStateController.RemoveStateCondition(MonsterState.Groggy);
        WhenMove();
        AttackLoopStart();
    }

    protected override void OnGroggyEnd()
    {
        RpcRemoveGroggyEffect();
        BossAnimator.SetBool(GroggyHash, false);

        if (NetworkServer.active)
        {
            CurrentEntity.RealDamageModifier = null; // Reset to default
            GroggyHpFloorReset();
        }
    }

    protected override void OnGroggy()
    {
        base.OnGroggy();
        if (WallBossController != null)
        {
            WallBossController.ThrowBoss(this);
        }

        RpcPlayGroggySound();

        // Any groggy forces AfterGroggy, whatever the previous mode.
        CurrentState = WallBossState.AfterGroggy;
    }

    [ClientRpc]
    private void RpcPlayGroggySound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Skrr_Groggy,
            Position = transform.position,
            Volume = 1f,
            MinDistance = 0.5f,
            MaxDistance = 30f
        });
    }

    WallBossState CurrentState
    {
        get => _currentState;
        set
        {
            _currentState = value;
        }
    }

    public void SetStateNormal()
    {
        CurrentState = WallBossState.Normal;
        _wallPushAttackCount = 0;
    } // end public void -> set state normal

    public void SetStateAfterFailMission()
    {
        CurrentState = WallBossState.AfterFailMission;
    }

    public void SetAfterGroggy()
    {
        CurrentState = WallBossState.AfterGroggy;
    }

    protected override bool CheckSkillCondition(BossSkillHolder skillHolder, Entity target, bool ignoreTargetRange = false)
    {
        // Each state admits only the listed skill types and then defers to the base checks; every
        // other skill, or an unknown state, is refused.
        return CurrentState switch
        {
            WallBossState.AfterGroggy => // 벽보 처형
                skillHolder is BossSkill_JumpEscape &&
                base.CheckSkillCondition(skillHolder, target, ignoreTargetRange),
            WallBossState.AfterFailMission => // 벽보 진영 패배
                skillHolder is BossSkill_WallPushAttack &&
                base.CheckSkillCondition(skillHolder, target, ignoreTargetRange),
            WallBossState.Normal => // 기본
                (skillHolder is BossSkill_PushNomalWall or BossSkill_PushBossWall ) &&
                base.CheckSkillCondition(skillHolder, target, ignoreTargetRange),
            _ => false
        };
    } // end protected override bool CheckSkillCondition

    public Transform GetChainTarget(Vector2 position)
    {
        // Needs at least one chain target. The nearest one by 2D distance wins, ties keep the
        // earlier entry, and a null pick falls back to the boss transform.
        Transform result = _chainTargets[0];
        float closestDistance = Vector2.Distance(position, result.position);
        
        foreach (Transform target in _chainTargets)
        {
            float distance = Vector2.Distance(position, target.position);
            if (distance < closestDistance)
            {
                closestDistance = distance;
                result = target;
            }
        }

        if (result == null)
        {
            return transform;
        }

        return result;
    }
    
    public void PlayWalkSound(int index)
    {
        // Index 0 or 1 selects a walk sound, and any other index plays SoundEnum.None.
        SoundEnum soundEnum = index switch
        {
            0 => SoundEnum.WallMan_Walk1,
            1 => SoundEnum.WallMan_Walk2,
            _ => SoundEnum.None
        };
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = soundEnum,
            Position = transform.position,
            Volume = 1f,
            MinDistance = 0.5f,
            MaxDistance = 30f
        });
    }
}
