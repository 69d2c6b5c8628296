/*
 * Boss skill that makes the wizard's metal barrels explode one after another. Skill calls the
 * StartSkill client RPC and raises the boss light. Over one _readyDuration it enlarges and reddens
 * each barrel and spawns a circular warning for it. Over a second _readyDuration it creates an
 * explosion at each barrel and returns the barrel to the pool. The barrel list belongs to
 * Wizard_Boss, which allows this skill only while the barrel count lies in the
 * IWizard_Barrel_Condition range. ClientSkill plays a similar animation on non-server clients and
 * then clears their copy of the list.
 */
using FenveRel.EagleShooter.Monster;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using KBNetwork.Pooling;
using KBNetwork.SingletonObject;
using Mirror;
using UnityEngine;

public class Wizard_BarrelExplosion : BossSkillHolder, IWizard_Barrel_Condition
{
    /// <summary>
    /// The lower bound is inclusive and the upper bound exclusive in Wizard_Boss.CanUseSkill, so
    /// the defaults allow 15 to 99 barrels.
    /// </summary>
    [field: SerializeField]
    public int MinBallelCount { get; set; } = 15;

    [field: SerializeField]
    public int MaxBallelCount { get; set; } = 100;

    [SerializeField]
    private float _barrelExplosionScale = 3f;

    /// <summary>
    /// Split evenly across the barrels in each phase, so each phase lasts about this long whatever
    /// the barrel count.
    /// </summary>
    private float _readyDuration = 1.2f;

    private Wizard_Move _Wizard_Move;
    private Wizard_Boss _Wizard_Boss;
    private static readonly int BarrelExplosionHash = Animator.StringToHash("BarrelExplosion");

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _Wizard_Boss = bossBase as Wizard_Boss;
        _Wizard_Move = bossMove as Wizard_Move;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        StartSkill();
        _Wizard_Boss.SetLightIntensity(4f, _readyDuration);
        BossAnimator.SetTrigger(BarrelExplosionHash);

        foreach (var barrel in _Wizard_Boss.MetalBarrelList)
        {
            // The delay per barrel is the duration divided by the count; with 20 barrels each
            // waits 1.2 / 20 = 0.06 s, and the last warning spawns at about 1.2 s.
            await UniTask.WaitForSeconds(_readyDuration / _Wizard_Boss.MetalBarrelList.Count, false,
                PlayerLoopTiming.Update, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // The server scales barrels to 1.5, while ClientSkill scales them by
            // _barrelExplosionScale.
            barrel.DOScale(Vector3.one * 1.5f, _readyDuration);
            barrel.GetComponentInChildren<SpriteRenderer>().DOColor(Color.red, _readyDuration);

            // The warning is a circle at the barrel with _barrelExplosionScale as its size, shown
            // for _readyDuration.
            WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle,
                barrel.position, barrel.position, _readyDuration, _barrelExplosionScale);
            NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Barrels are released in list order, so this count also gives how many entries at the
        // front of the list the finally block must remove.
        int releasedCount = 0;
        try
        {
            foreach (var barrel in _Wizard_Boss.MetalBarrelList)
            {
                await UniTask.WaitForSeconds(_readyDuration / _Wizard_Boss.MetalBarrelList.Count, false,
                    PlayerLoopTiming.Update, cancellationToken);
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }

                NetworkSingleton<ExplosionManager>.Instance.CreateExplosion(BossBase.CurrentEntity, barrel.position,
                    GetDamage, EntityType.All);
                // Colour and scale are reset before release, so a pooled barrel comes back in its
                // plain state.
                barrel.GetComponentInChildren<SpriteRenderer>().color = Color.white;
                barrel.transform.localScale = Vector3.one;
                NetworkPoolManager.Release(barrel.gameObject);
                releasedCount++;
            }
        }
        finally
        {
            // Drops the barrels returned to the pool, all of them once every one is released, so
            // CanUseSkill sees zero barrels afterwards; an interrupted run keeps the rest. Either
            // way the skill ends.
            _Wizard_Boss.MetalBarrelList.RemoveRange(0, releasedCount);
            StopSkill();
        }
    }

    [ClientRpc]
    private void StartSkill()
    {
        // On a host the server run of Skill already animates the barrels, so only pure clients run
        // ClientSkill.
        if (NetworkServer.active)
        {
            return;
        }

        // destroyCancellationToken ends the client animation when this component is destroyed.
        ClientSkill(destroyCancellationToken).Forget();
    }

    private async UniTask ClientSkill(CancellationToken cancellationToken)
    {
        _Wizard_Boss.SetLightIntensity(4f, _readyDuration);
        foreach (var barrel in _Wizard_Boss.MetalBarrelList)
        {
            // Clients use a fixed 0.1 s stagger rather than the server's split; with 20 barrels
            // the client's growth starts over 2.0 s against the server's 1.2 s.
            await UniTask.WaitForSeconds(0.1f, false, PlayerLoopTiming.Update, cancellationToken);
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            barrel.DOScale(Vector3.one * _barrelExplosionScale, _readyDuration);
            SpriteRenderer spriteRenderer = barrel.GetComponentInChildren<SpriteRenderer>();
            // The colour snaps back to white once the red tween finishes.
            spriteRenderer.DOColor(Color.red, _readyDuration).OnComplete(()=>
            {
                spriteRenderer.color = Color.white;
            });
        }
        await UniTask.WaitForSeconds(_readyDuration, false, PlayerLoopTiming.Update, cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }
        // After the wait, each barrel's colour and scale are reset again, in case a tween was
        // still running.
        foreach (var barrel in _Wizard_Boss.MetalBarrelList)
        {
            SpriteRenderer spriteRenderer = barrel.GetComponentInChildren<SpriteRenderer>();
            spriteRenderer.color = Color.white;
            barrel.transform.localScale = Vector3.one;
        }
        // Clears the client's own list, matching the server, which releases these barrels to the
        // pool.
        _Wizard_Boss.MetalBarrelList.Clear();
    }
}
