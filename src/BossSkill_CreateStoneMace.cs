/*
 * Restores the boss's stone mace head, and is offered only while the head is missing. Skill puts
 * the stone sprite on the head renderer, records that a stone mace was made, waits half a second
 * and fires the animator trigger. Separately, SetSkillLength starts WaitOnAttack, which calls
 * MoldyBoss.NewMaceHead after attackTime so the head reappears at the attack moment.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_CreateStoneMace : BossSkillHolder
{
    private static readonly int NewHeadHash = Animator.StringToHash("NewHead");
    
    private MoldyBoss _moldyBoss;
    [SerializeField] private Sprite stoneMaceSprite;
    [SerializeField] private SpriteRenderer maceHeadSpriteRenderer;
    
    /// <summary>
    /// MoldyBoss clears this flag in MaceHeadEscape and sets it again in NewMaceHead.
    /// </summary>
    public override bool IsAttackable => _moldyBoss.HasMaceHead == false;
    public override int PhaseCondition => BossBase.CurrentPhase;
    public bool HasCreatedStoneMaceEver { get; private set; }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
    }

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _moldyBoss = bossBase as MoldyBoss;
    }

    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        base.SetSkillLength(length, attackTime, speedMultiplier);
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        // Uses the skill's own cancellation source, so StopSkill before attackTime elapses skips
        // NewMaceHead.
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        _moldyBoss.NewMaceHead();
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        maceHeadSpriteRenderer.sprite = stoneMaceSprite;
        // Stays true once set, because nothing in this class resets it.
        HasCreatedStoneMaceEver = true;
        await UniTask.WaitForSeconds(0.5f, cancellationToken : cancellationToken);
        BossAnimator.SetTrigger(NewHeadHash);
    }
}
