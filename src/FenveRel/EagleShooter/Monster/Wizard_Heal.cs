/*
 * Implements a wizard boss self-heal skill. Init keeps the boss and mover cast to their wizard
 * types. Skill fires an animator trigger and raises the boss light over the wind-up, then heals
 * the boss's own entity and plays sound and effect on clients. It waits once more before calling
 * StopSkill.
 */
using System;
using FenveRel.EagleShooter;
using UnityEngine;
using R3;
using Cysharp.Threading.Tasks;
using System.Threading;
using Mirror;
using FenveRel.EagleShooter.Monster;
namespace FenveRel.EagleShooter.Monster
{
  public class Wizard_Heal : BossSkillHolder
  {
    private Wizard_Move _wizard_Move;
    private Wizard_Boss _wizard_Boss;

    [SerializeField]
    private GameObject _healEffect;

    private static readonly int BarrelExplosionHash = Animator.StringToHash("BarrelExplosion");
    /// <summary>
    /// These are the wind-up before the heal and the pause after it, in seconds, so 1.5 + 0.5 makes
    /// the skill last about 2 seconds.
    /// </summary>
    float _readyDuration = 1.5f;
    float _attackDuration = 0.5f;
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
      base.Init(bossBase, bossMove, bossWatch, animator);
      _wizard_Boss = bossBase as Wizard_Boss;
      _wizard_Move = bossMove as Wizard_Move;
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
      BossAnimator.SetTrigger(BarrelExplosionHash);

      _wizard_Boss.SetLightIntensity(4, _readyDuration);

      await UniTask.Delay(TimeSpan.FromSeconds(_readyDuration), cancellationToken: cancellationToken);

      // The heal amount reuses the AttackDamage value from the skill data.
      float healPower = Data.AttackDamage;
      HealEvent healEvent = new(BossBase.CurrentEntity, healPower, global::HealEventTypes.DefaultHeal, true, true, true);
      BossBase.CurrentEntity.TakeHeal(healEvent);

      SpawnSkillEffect();

      await UniTask.Delay(TimeSpan.FromSeconds(_attackDuration), cancellationToken: cancellationToken);

      StopSkill();
    }

    /// <summary>
    /// As a ClientRpc this runs on clients, so the heal sound and effect play there at the boss's
    /// position.
    /// </summary>
    [ClientRpc]
    private void SpawnSkillEffect()
    {
      SoundManager.Instance.PlaySound(new SoundData { SoundEnum = SoundEnum.Magic, Position = BossBase.transform.position, Volume = 1f, MinDistance = 10f });
      EffectManager.Instance.CreateEffect(_healEffect, BossBase.transform.position, Vector2.zero);
    }
  }
}
