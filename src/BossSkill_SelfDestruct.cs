/*
 * Self-destruct for an EaterBoss, allowed only while it holds a player or CanDestruct returns
 * true. Skill only sets the Explode animation trigger. SetSkillLength starts WaitOnAttack instead,
 * which shows a circular warning of radius SkillScale / 2 for attackTime. After that it damages
 * held items, plays the explosion on clients, kills the boss with 99999 damage and deals area
 * damage over the same ellipse. Init throws unless the boss is an EaterBoss.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;

public class BossSkill_SelfDestruct : BossSkillHolder
{
    private static readonly int SelfDestructHash = Animator.StringToHash("Explode");
    private EaterBoss _eaterBoss;
    
    [SerializeField] private float _floorAngle = 45f;
    
    [SerializeField] private GameObject _explosionEffectPrefab;
    [SerializeField] private bool isMadSelfDestruct = false;
    
    public override bool IsAttackable => _eaterBoss != null && (_eaterBoss.IsHoldingPlayer || _eaterBoss.CanDestruct());
    
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _eaterBoss = bossBase as EaterBoss ?? throw new System.NullReferenceException("EaterBoss is null. Ensure that the bossBase is of type EaterBoss.");
    }
    
    protected override UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(SelfDestructHash);
        
        return UniTask.CompletedTask;
    }
    
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        WaitOnAttack(attackTime).Forget();
    }
    
    /// <summary>
    /// Ellipse squash for the warning and blast, about 0.707 at the default 45°.
    /// </summary>
    public float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad)); 
    
    private async UniTask WaitOnAttack(float attackTime)
    {
        // Without a token source there is nothing to wait on, so the skill is stopped at once.
        if (SkillCancellationTokenSource == null)
        {
            StopSkill();
            return;
        }
        
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange
            (WarningType.Circle, transform.position, transform.position, 
            attackTime, SkillScale / 2f, true, YRatio, false, 0, CurrentEntity);
        
        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);
        // Held items take the hit before the boss is killed, while it still holds them.
        _eaterBoss?.DamageToHoldingItems(GetAttackEvent().Build());
        
        RpcPlayExplosionEffect(CurrentEntity.CenterPos);    
        
        //본인 때리기
        AttackEventBuilder builder = GetAttackEvent();
        builder.SetDamage(99999);
        BossBase.CurrentEntity.TakeDamage(builder.Build());
        
        // The blast uses the same radius and ellipse as the warning, centered on the boss.
        RpcAttackInRangePosition(SkillScale / 2f, transform.position, YRatio, true);
        StopSkill();
    }
    
    [ClientRpc]
    private void RpcPlayExplosionEffect(Vector2 pos)
    {
        // Both the sound and the 3×-scaled effect are skipped when no prefab is assigned.
        if (_explosionEffectPrefab == null)
        {
            return;
        }
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Eater_Explode,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 3f,
        });

        PoolManager.Get(_explosionEffectPrefab, pos).transform.localScale = Vector3.one * 3;
    }
}
