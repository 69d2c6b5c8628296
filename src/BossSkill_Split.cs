/*
 * Moves a freshly spawned EaterBoss outward along its SpawnDirection, plays a split sound on
 * clients, then waits a random time before stopping. IsAttackable limits this to one use per Init
 * and only while IsNewlySpawned is true.
 */
using Cysharp.Threading.Tasks;
using Mirror;
using UnityEngine;
using DG.Tweening;

public class BossSkill_Split : BossSkillHolder
{
    [SerializeField] private float _splitTime = 0.5f;
    [SerializeField] private float _minWaitTime = 0.1f;
    [SerializeField] private float _maxWaitTime = 0.8f;
    [SerializeField] private float _splitDistance = 2;
    
    private EaterBoss _eaterBoss;
    private bool _isSplit;

    public override bool IsAttackable => _isSplit == false && (_eaterBoss?.IsNewlySpawned ?? false);
    
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _isSplit = false;
        _eaterBoss = bossBase as EaterBoss ?? throw new System.NullReferenceException("EaterBoss is null. Ensure that the bossBase is of type EaterBoss.");
    }
    
    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken) 
    {
        // Set before any check, so even an aborted attempt counts as the one allowed split.
        _isSplit = true;
        if (_eaterBoss == null)
        {
            StopSkill();
            return;
        }
        
        Vector3 spawnDir = _eaterBoss.SpawnDirection;
        // With _splitDistance 2 and SpawnDirection (1, 0, 0), the destination is 2 units to the
        // right. A point outside the world is clamped back inside.
        Vector3 destination = transform.position + spawnDir * _splitDistance;
        
        if (WorldBound.IsIn(destination, 0f) == false)
        {
            destination = WorldBound.Clamp(destination);
        }
        
        BossMove.MoveToTarget(destination, _splitTime, Ease.OutQuad);
        
        await UniTask.WaitForSeconds(_splitTime, cancellationToken: cancellationToken);
        RpcPlaySplitSound();
        
        // The random 0.1–0.8 second pause staggers when split bosses finish.
        await UniTask.WaitForSeconds(Random.Range(_minWaitTime, _maxWaitTime), cancellationToken: cancellationToken);
        
        StopSkill();
        return;
    }

    [ClientRpc]
    private void RpcPlaySplitSound()
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Eater_Explode,
            Position = BossBase.transform.position,
            Volume = 1f,
            MinDistance = 0.4f,
            MaxDistance = 8f,
        });
    }
}
