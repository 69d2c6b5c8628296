/*
 * Boss skill that drops a series of meteors on the target's current position, one every
 * _attackDelay. For each meteor, clients are shown it and a circular warning is placed. After
 * _explodeDelay the server creates an explosion at that spot for TeamType.Boss, sized at half of
 * SkillScale like the warning.
 */
using Cysharp.Threading.Tasks;
using LostAndFound;
using Mirror;
using UnityEngine;

public class BossSkill_Meteor : BossSkillHolder
{
    [SerializeField] private GameObject _meteorPrefab;
    [SerializeField] private GameObject _explosionPrefab;

    [SerializeField] private int _meteorCount = 10;
    [SerializeField] private float _attackDelay = 0.5f;
    private readonly float _explodeDelay = 0.75f;
    
    private static readonly int AttackHash = Animator.StringToHash("Attack");

    public override bool Weaved()
    {
        return true;
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossAnimator.SetTrigger(AttackHash);
        
        for (int i = 0; i < _meteorCount; i++)
        {
            // A dead target is replaced by a new search before the next meteor; if nothing is
            // found, the skill stops early.
            if (Target is LivingEntity entity && entity.IsDead)
            {
                Target = BossBase.SearchTarget.Search(Data.SkillTargetType);
                if (Target == null)
                {
                    StopSkill();
                    return;
                }
            }
            
            Vector3 pos = Target.transform.position;
            Meteor(pos).Forget();
            // With 10 meteors and a 0.5 s delay, the last meteor drops at 4.5 s and StopSkill runs
            // at 5 s. Meteor's wait has no token, so that last explosion still happens at 5.25 s.
            await UniTask.WaitForSeconds(_attackDelay, cancellationToken: cancellationToken);
        }
        
        StopSkill();
    }

    protected async UniTask Meteor(Vector3 pos)
    {
        RpcSpawnMeteor(pos);
        WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
            WarningType.Circle,
            pos,
            pos,
            _explodeDelay,
            SkillScale / 2f,
            false
        );
        
        NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

        await UniTask.WaitForSeconds(_explodeDelay);
        
        NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(CurrentEntity, pos, GetDamage, SkillScale / 2f, EntityType.All, TeamType.Boss);
    }

    [ClientRpc]
    protected void RpcSpawnMeteor(Vector3 pos)
    {
        PoolManager.Get(_meteorPrefab, pos, Quaternion.identity, null);
    }
    
    [ClientRpc]
    protected void RpcSpawnExplosionEffect(Vector3 pos)
    {
        MonoSingleton<ShakeCamera>.Instance.GoShake(3f, 0.2f);
        GameObject obj = PoolManager.Get(_explosionPrefab, pos, Quaternion.identity, null);
        // The pooled effect and each of its direct children are scaled to twice SkillScale.
        foreach (Transform effect in obj.transform)
        {
            effect.localScale = Vector3.one * SkillScale * 2f;
        }
        obj.transform.localScale = Vector3.one * SkillScale * 2f;
    }
}
