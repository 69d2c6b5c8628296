/*
 * Rage skill for a boss: it starts the rage animation, and after the attack time it shows the boss
 * enraged on all clients and moves it on one phase. SetSkillLength launches the timed WaitOnAttack
 * in the background, because Skill returns at once. OnAttackEnd later fires onRage on clients and
 * stops the skill. The pooling hooks hide the rage objects on spawn and despawn, and despawn also
 * resets the mad material.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;
using UnityEngine.Events;

public class BossSkill_Rage : BossSkillHolder, IPoolable
{
    [SerializeField]
    public UnityEvent onRage = new UnityEvent();

    [SerializeField]
    protected List<GameObject> _rageSpriteRenderers = new List<GameObject>();

    [HideInInspector]
    public BossMadController BossMadController;

    private static readonly int RageHash = Animator.StringToHash("Rage");
    /// <summary>
    /// The skill is only offered while the boss base reports that rage is possible.
    /// </summary>
    public override bool IsAttackable => this.BossBase.IsRageAble;

    [ClientRpc]
    private void RpcOnAttackEnd()
    {
        this.onRage.Invoke();
    }

    public override void StopSkill()
    {
        base.StopSkill();
        // Stopping moves the boss's calculation center back onto its entity.
        this.BossBase.CalculateCenter = this.BossBase.CurrentEntity.Center;
    }
    

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        RpcOnAttackEnd();
        
        StopSkill();
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);

        BossMadController = bossBase.GetComponent<BossMadController>();
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);


        // Fire-and-forget: the rage effect is timed from here, measured from when the skill length
        // is set.
        WaitOnAttack(attackTime).Forget();
    }

    public virtual async UniTask WaitOnAttack(float attackTime)
    {
        // Without a token source there is no running skill to time against, so nothing happens.
        // Cancelling the token makes the wait throw, so neither the rage visuals nor the phase
        // change take place.
        if (SkillCancellationTokenSource == null) return;
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        RpcRage();

        // The phase advances only while the boss is in this skill's phase, so running the skill
        // again cannot skip a phase.
        if (this.BossBase.CurrentPhase == SkillTargetPhase)
        {
            BossBase.SetPhase(this.BossBase.CurrentPhase + 1);
        }

    }

    [ClientRpc]
    public void RpcRage()
    {
        foreach (var rageObject in _rageSpriteRenderers)
        {
            rageObject.SetActive(true);
        }

        BossBase.GetComponentsInChildren<SpriteEffectFade>().ForEach(x =>
        {
            x.FadeIn();
        });
        // The mad controller is optional. Bosses without one still get the rage objects and the
        // sprite fades.
        BossMadController?.ChangeMode(BossMadController.BossMadState.Mad);
    }

    protected override UniTask Skill(CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(RageHash);

        return UniTask.CompletedTask;
    }

    public void OnSpawned()
    {
        foreach (var rageObject in _rageSpriteRenderers)
        {
            rageObject.SetActive(false);
        }
    }

    public void OnDespawned()
    {
        foreach (var rageObject in _rageSpriteRenderers)
        {
            rageObject.SetActive(false);
        }

        BossMadController?.ResetMaterial();
    }
}
