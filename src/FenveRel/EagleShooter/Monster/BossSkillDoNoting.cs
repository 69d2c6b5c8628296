/*
 * Fills a boss skill slot with an idle pause: Skill waits _skillDuration seconds (2 by default) on
 * the given token, then ends through StopSkill.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
namespace FenveRel.EagleShooter.Monster
{
  public class BossSkillDoNoting : BossSkillHolder
  {
    [UnityEngine.SerializeField]
    private float _skillDuration = 2f;


    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
      await UniTask.WaitForSeconds(
          _skillDuration,
          cancellationToken: cancellationToken);

      StopSkill();
    }
  }
}
