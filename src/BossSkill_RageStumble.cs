/*
 * Rage variant for the stumble boss. On top of the base rage trigger, it blends in animator layer
 * 1, locks the boss's target and plays a sound on clients. After the trigger the boss turns to
 * look down for one second, and then the layer and the lock are released. StopSkill performs the
 * same release.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Prototype.Boss.StumbleBoss;
using System.Threading;
using UnityEngine;
using Mirror;

public class BossSkill_RageStumble : BossSkill_Rage
{
    private StumbleBoss _stumbleBoss;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        // Used on any other boss type, the skill fails here at Init rather than later inside
        // Skill.
        _stumbleBoss = bossBase as StumbleBoss ??
                       throw new System.NullReferenceException("StumbleBoss is not assigned.");
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        _stumbleBoss.BossAnimator.SetLayerWeight(1, 1f);
        _stumbleBoss.IsTargetLocked = true;
        RpcPlayRageSound();

        await base.Skill(cancellationToken);
        BossWatch?.SetWatchDir(new Vector3(0, -2f, 0), 1f, Ease.InOutSine);
        // If the token is cancelled during this wait, the reset below is skipped. StopSkill
        // repeats that reset so the layer and lock can still be cleared.
        await UniTask.WaitForSeconds(1, cancellationToken: cancellationToken);
        _stumbleBoss.BossAnimator.SetLayerWeight(1, 0f);
        _stumbleBoss.IsTargetLocked = false;
    }

    public override void StopSkill()
    {
        base.StopSkill();
        _stumbleBoss.BossAnimator.SetLayerWeight(1, 0f);
        _stumbleBoss.IsTargetLocked = false;
    }


    [ClientRpc]
    private void RpcPlayRageSound()
    {
        // Played at the skill's position on each client, with distance settings of 3 and 30.
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData()
        {
            SoundEnum = SoundEnum.Stumble_Jump,
            Position = transform.position,
            Volume = 1f,
            MinDistance = 3,
            MaxDistance = 30
        });
    }
}
