/*
 * Rage skill for LaserBoss. Skill fires the Rage animator trigger, resets the boss's skill counter
 * and sends an RPC that marks the skill as in use. OnAttackEnd acts once per use. On the server it
 * advances the boss phase when the current phase equals SkillTargetPhase and then calls StopSkill,
 * which sets CalculateCenter and adds a move speed modifier. The pool hooks deactivate the rage
 * objects, and despawning also resets the mad controller's material.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Mirror;
using Prototype.Boss;
using Prototype.Boss.LaserBoss;
using UnityEngine;

public class LaserRage : BossSkill<LaserBoss>, IPoolable
{
    private static readonly int RageHash = Animator.StringToHash("Rage");
    
    [HideInInspector]
    public BossMadController BossMadController;

    [SerializeField]
    protected List<GameObject> _rageSpriteRenderers = new List<GameObject>();
    
    [SerializeField]
    private float _moveSpeedMultiplier = 1.5f;
    
    /// <summary>
    /// Availability comes entirely from the boss's IsRageAble.
    /// </summary>
    public override bool IsAttackable => BossBase.IsRageAble;
    
    private bool _isUsingSkill = false;
    
    public override void StopSkill()
    {
        base.StopSkill();
        BossBase.CalculateCenter = BossBase.CurrentEntity.Center;
        // Adds a modifier sourced from this skill, with _moveSpeedMultiplier (1.5 by default) in
        // the multiplicative order.
        BossBase.CurrentEntity.Stat.MoveSpeed.
            AddStatModifier(new StatModifierAdditive(this, _moveSpeedMultiplier, StatOrderType.Multiplicative));
    }

    public override void OnAttackEnd()
    {
        // Proceeds only on instances where RpcUseSkill has set the flag; clearing it first makes
        // repeated end calls return early.
        if (!_isUsingSkill) { return; }
        _isUsingSkill = false;
        
        base.OnAttackEnd();
        if (NetworkServer.active)
        {
            // With SkillTargetPhase 2 and CurrentPhase 2 the boss moves to phase 3; in any other
            // phase the phase is left unchanged.
            if (BossBase.CurrentPhase == SkillTargetPhase)
            {
                BossBase.SetPhase(BossBase.CurrentPhase + 1);
            }
            StopSkill();
        }
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // May be null if the boss has no BossMadController, which is why OnDespawned uses the
        // null-conditional call.
        BossMadController = bossBase.GetComponent<BossMadController>();
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(RageHash);
        
        Boss.ResetSkillCounter();

        // The flag is set through the ClientRpc rather than directly, so it is set on the
        // receiving clients.
        RpcUseSkill();
        
        // Returns an already completed task; the skill's end is handled later through OnAttackEnd.
        return UniTask.CompletedTask;
    }

    [ClientRpc]
    private void RpcUseSkill()
    {
        _isUsingSkill = true;
    }

    public void OnSpawned()
    {
        foreach (var rageSpriteRenderer in _rageSpriteRenderers)
        {
            rageSpriteRenderer.SetActive(false);
        }
    }

    public void OnDespawned()
    {
        foreach (var rageSpriteRenderer in _rageSpriteRenderers)
        {
            rageSpriteRenderer.SetActive(false);
        }
        
        BossMadController?.ResetMaterial();
    }
}
