/*
 * Implements a wizard boss skill that rains metal barrels around the current target. Skill spawns
 * barrels in three waves, and each lands through a fire-and-forget Meteor task. Meteor shows a
 * warning circle, places a pooled barrel, waits a second and damages targets under it. If the boss
 * has died it then explodes the barrel; otherwise it registers the barrel in the boss's
 * MetalBarrelList on the server and on clients, where Wizard_Spin later reads it.
 */
using Cysharp.Threading.Tasks;
using EagleShooter.Monster;
using FenveRel.EagleShooter.Monster;
using Mirror;
using System;
using System.Threading;
using UnityEngine;
namespace FenveRel.EagleShooter
{
  public class Wizard_Shower : BossSkillHolder, IWizard_Barrel_Condition
  {
    private Wizard_Move _Wizard_Move;
    private Wizard_Boss _Wizard_Boss;

    public int MinBallelCount { get; set; }
    /// <summary>
    /// These are the barrel-count bounds from IWizard_Barrel_Condition; the minimum defaults to 0
    /// and the maximum to 15.
    /// </summary>
    public int MaxBallelCount { get; set; } = 15;

    [SerializeField]
    private float _attackScale = 5;

    [SerializeField]
    private int _barrelCount = 15;

    [SerializeField]
    private float _barrelScale = 0.7f;

    [SerializeField]
    private GameObject _metalBarrelPrefab;

    [SerializeField]
    private GameObject _effectPrefab;


    [SerializeField]
    private Sprite[] _metalBarrelSprites;

    private static readonly int ShowerHash = Animator.StringToHash("Shower");

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
      base.Init(bossBase, bossMove, bossWatch, animator);
      _Wizard_Boss = bossBase as Wizard_Boss;
      _Wizard_Move = bossMove as Wizard_Move;
    }
    private void OnDrawGizmosSelected()
    {
      Gizmos.color = Color.red;
      Gizmos.DrawWireSphere(transform.position, _attackScale);
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
      _Wizard_Boss.SetLightIntensity(1, 1);
      BossAnimator.SetTrigger(ShowerHash);
      SpawnSkillEffect();
      for (int i = 0; i < 3; i++)
      {
        // Float division spreads _barrelCount over three waves and rounds up: 15 gives 5 per wave,
        // while 16 gives 6 per wave (18 in total).
        for (int j = 0; j < _barrelCount / 3f; j++)
        {
          int angle = UnityEngine.Random.Range(0, 360);
          // The angle is a whole degree from 0 to 359 and the distance is uniform up to
          // _attackScale, so landings cluster toward the target.
          float distance = UnityEngine.Random.Range(0f, _attackScale);
          var randomPos = GetPosition(distance, angle);

          Meteor(randomPos).Forget();

          // Barrels are spaced 0.1 s apart and waves 0.5 s apart, followed by a final 2 s, so 15
          // barrels take about 5 s before StopSkill.
          await UniTask.WaitForSeconds(0.1f, cancellationToken: cancellationToken);
          if (cancellationToken.IsCancellationRequested)
          {
            StopSkill();
            return;
          }
        }
        await UniTask.WaitForSeconds(0.5f, cancellationToken: cancellationToken);
        if (cancellationToken.IsCancellationRequested)
        {
          StopSkill();
          return;
        }
      }
      await UniTask.WaitForSeconds(2, cancellationToken: cancellationToken);

      StopSkill();
    }

    private Vector2 GetPosition(float distance, float angleInDegrees)
    {

      float angleInRadians = angleInDegrees * Mathf.Deg2Rad;
      // The point lies on a full circle around the current Target, not around the boss.
      return distance * new Vector2(Mathf.Cos(angleInRadians), Mathf.Sin(angleInRadians)) + (Vector2)Target.transform.position;
    }

    private async UniTask Meteor(Vector2 pos)
    {
      // At least one sprite must be in _metalBarrelSprites; the int Range excludes its upper
      // bound, so every index can be picked.
      Sprite sprite = _metalBarrelSprites[UnityEngine.Random.Range(0, _metalBarrelSprites.Length)];
      WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
         WarningType.Circle,
          pos,
          pos,
          1,
          _barrelScale);

      NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

      GameObject metalBarrel = NetworkPoolManager.Get<GameObject>(_metalBarrelPrefab, pos, Quaternion.identity);
      metalBarrel.GetComponentInChildren<SpriteRenderer>().sprite = sprite;

      // This waits on the component's destroy token rather than the skill's, so a barrel already
      // falling still lands if the skill is cancelled.
      await UniTask.Delay(TimeSpan.FromSeconds(1), cancellationToken: destroyCancellationToken);
      if (destroyCancellationToken.IsCancellationRequested)
      {
        return;
      }

      var targets = EntityManager.GetAttackTargetsInRange(
          Data.SkillAttackableType,
          _barrelScale,
          pos,
          0.64f,
          false);

      NetworkSingleton<EffectManager>.Instance.CreateEffect(_effectPrefab, pos, Quaternion.identity);

      foreach (var target in targets)
      {
        AttackTarget(target);
      }
      _Wizard_Boss.SetLightIntensity(1, 0);

      await UniTask.Delay(TimeSpan.FromSeconds(0.1f), cancellationToken: destroyCancellationToken);
      if (destroyCancellationToken.IsCancellationRequested)
      {
        return;
      }
      ShakeCamera.Instance.GoShake(1, 0.5f);
      // A barrel that lands after the boss has died is exploded instead of being kept for later
      // skills.
      if (BossBase.BossStatus == BossStatus.Dead)
      {
        _Wizard_Boss.RpcExplodeBarrel(metalBarrel.transform);
      }
      else
      {
        _Wizard_Boss.MetalBarrelList.Add(metalBarrel.transform);
        AddBarrel(metalBarrel);
      }
    }

    [ClientRpc]
    private void AddBarrel(GameObject barrel)
    {
      // On a host the server code already added the barrel, so only pure clients add it here,
      // which avoids a duplicate list entry.
      if (NetworkServer.active == false)
      {
        _Wizard_Boss.MetalBarrelList.Add(barrel.transform);
      }
    }

    [ClientRpc]
    private void SpawnSkillEffect()
    {
      SoundManager.Instance.PlaySound(new SoundData { SoundEnum = SoundEnum.PsychoWizardSpawn, Position = BossBase.transform.position, Volume = 1f, MinDistance = 10f });
    }
  }
}
