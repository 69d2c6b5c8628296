/*
 * Implements a wizard boss spin skill that pulls the barrels in MetalBarrelList onto a flattened
 * ring around the boss and swings them for up to 10 seconds. Each arriving barrel gets a reusable
 * move tween, and Skill rewrites that tween's end point every frame as the ring rotates. After a
 * 1.2-second build-up, a ground smash hits grounded players near the boss and clears nearby
 * bullets. From then on, each barrel that has sped up hits grounded players and destroys bullets
 * in the ring's band, and _hited allows one check per target per revolution.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using EagleShooter.Monster;
using FenveRel.EagleShooter.Monster;
using UnityEngine;
using UnityEngine.InputSystem.XR;
namespace FenveRel.EagleShooter
{
  public class Wizard_Spin : BossSkillHolder, IWizard_Barrel_Condition
  {
    public int MinBallelCount { get; set; } = 6;
    public int MaxBallelCount { get; set; } = 20;
    private Wizard_Move _Wizard_Move;
    private Wizard_Boss _Wizard_Boss;

    [SerializeField]
    private float _attackScale = 1.5f;
    [SerializeField]
    private float _barrelSpeed = 1;
    [SerializeField]
    private float _barrelScale = 0.7f;
    [SerializeField]
    private float _knockBackForce = 3;

    [SerializeField]
    private GameObject _startSpinEffect;
    [SerializeField]
    private GameObject _breakBulletEffect;

    /// <summary>
    /// _barrelMoveTween holds one restartable tween per ring barrel, _barrelList holds the barrels
    /// already on the ring, and _tweenDict maps each tween back to its BarrelInfo.
    /// </summary>
    private List<Tweener> _barrelMoveTween = new();
    private List<Transform> _barrelList = new();

    private Dictionary<Tween, BarrelInfo> _tweenDict = new();

    /// <summary>
    /// Holds the targets already checked during the current revolution; it is cleared each time
    /// rotation wraps past 360.
    /// </summary>
    private Dictionary<Entity, bool> _hited = new();

    private static readonly int SpinHash = Animator.StringToHash("Spin");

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

      GUIStyle style = new GUIStyle();
      style.normal.textColor = Color.red;
      style.fontSize = 20;
    }

    void AddTween(BarrelInfo barrelInfo, int index)
    {
      // Auto-kill is off so that Skill can restart the tween with a new end value every frame; the
      // first end point is one of MetalBarrelList.Count evenly spaced angles.
      _barrelMoveTween.Insert(index, barrelInfo.Barrel.DOMove(GetPosition(_attackScale, 360f / _Wizard_Boss.MetalBarrelList.Count * index), .05f).SetEase(Ease.Linear).SetAutoKill(false));
      barrelInfo.TweenRatio = 0;
      // TweenRatio climbs from 0 to 1 over 1.2 s and shortens the follow time in Skill; on
      // completion, IsFast lets the barrel hit targets and bullets.
      DOTween.To(() => barrelInfo.TweenRatio, x => barrelInfo.TweenRatio = x, 1, 1.2f).OnComplete(() =>
      {
        barrelInfo.IsFast = true;
      });
      _tweenDict.Add(_barrelMoveTween[index], barrelInfo);
    }

    void OnCricle(BarrelInfo barrelInfo)
    {
      // The first barrel to arrive takes index 0; each later one takes the index of the ring
      // barrel nearest to where it landed.
      if (_barrelList.Count == 0)
      {
        AddTween(barrelInfo, _barrelList.Count);
      }
      else
      {
        int closestIndex = 0;
        float closestDistance = 1000;
        foreach (var item in _barrelList)
        {
          float dist = Vector2.Distance(barrelInfo.Barrel.position, item.position);
          if (dist < closestDistance)
          {
            closestDistance = dist;
            closestIndex = _barrelList.IndexOf(item);
          }
        }

        AddTween(barrelInfo, closestIndex);
      }
      _barrelList.Add(barrelInfo.Barrel);
    }

    void ComeOnBarrel(BarrelInfo barrelInfo)
    {
      // Aims at the ring point that lies in the barrel's own direction from the boss, with y
      // halved, so a barrel straight above lands 0.75 above the boss when _attackScale is 1.5.
      Vector3 targetMoveRange = (barrelInfo.Barrel.position - _Wizard_Boss.transform.position).normalized * _attackScale;
      targetMoveRange.y *= 0.5f;
      targetMoveRange += _Wizard_Boss.transform.position;

      float dist = Vector2.Distance(barrelInfo.Barrel.position, targetMoveRange);

      // The duration grows with distance at 0.3 s per unit and eases in sharply, then OnCricle
      // puts the barrel on the ring.
      barrelInfo.Barrel.DOMove(targetMoveRange, 0.3f * dist).SetEase(Ease.InQuart).OnComplete(() =>
      {
        OnCricle(barrelInfo);
      });
    }

    void SmashEarth()
    {

      var targets = EntityManager.GetAttackTargetsInRange(
                Data.SkillAttackableType,
                _attackScale,
                _Wizard_Boss.transform.position,
                0.64f,
                false);

      NetworkSingleton<EffectManager>.Instance.CreateEffect(_startSpinEffect, _Wizard_Boss.transform.position, Quaternion.identity);

      ShakeCamera.Instance.GoShake(3, 0.5f);
      foreach (var target in targets)
      {
        if (!_hited.ContainsKey(target))
        {
          // A target is recorded on first contact even when it is not a grounded player, so either
          // way it is skipped until the next wrap.
          _hited.Add(target, target ? true : false);

          Vector2 diff = target.CenterPos - BossBase.CurrentEntity.CenterPos;
          Vector2 direction = diff.normalized * _knockBackForce;

          // Only grounded players take damage; the kick along the boss-to-target direction, scaled
          // by _knockBackForce, supplies the push because the attack itself uses a zero direction
          // and IgnoreKnockBack.
          if (target is Player player && player.Item.IsGrounded)
          {
            AttackTarget(target);

            player.Item.RpcOnKick(player, direction);
          }
        }
      }

      BulletCheckSmash();
    }

    public override bool AttackTarget(Entity target, Vector2 pos = default)
    {
      // Looks for a damage taker on the target or its parents; if none is found, or the boss may
      // not attack the target, it returns false and deals nothing.
      IDamageTaker damageTaker = target.GetComponent<IDamageTaker>() ?? target.GetComponentInParent<IDamageTaker>();
      if (damageTaker == null || BossBase.CurrentEntity.CanAttack(target) == false)
      {
        return false;
      }

      AttackEvent attackEvent = new AttackEventBuilder(BossBase.CurrentEntity, BossBase.CurrentEntity.Stat.AttackDamage.Value)
                             .SetTarget(target)
                             .SetDirection(Vector2.zero)                             
                             .SetKnockBackTime(BossBase.CurrentEntity.Stat.KnockBackTime.Value)
                             .CalculateCritical(BossBase.CurrentEntity)
                             .SetDamageType(DamageType.IgnoreKnockBack)
                             .Build();

      damageTaker.TakeDamage(attackEvent);

      return true;
    }

    private async UniTask WaitAndOpenHead(float time)
    {
      await UniTask.Delay(TimeSpan.FromSeconds(time));
      _Wizard_Boss.OpenHead(true);
    }

    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
      foreach (var item in _Wizard_Boss.MetalBarrelList)
      {
        BarrelInfo barrelInfo = new BarrelInfo()
        {
          Barrel = item
        };
        ComeOnBarrel(barrelInfo);
      }

      BossAnimator.SetTrigger(SpinHash);

      float curTime = Time.time;
      float rotation = 0;
      // ratio rises from 0.2 to 1 over 1.2 s to scale the spin speed; when it completes, the smash
      // lands and the head opens a second later.
      float ratio = 0.2f;

      var warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
          WarningType.Circle,
          _Wizard_Boss.transform.position,
          _Wizard_Boss.transform.position,
          1.2f,
          _attackScale);

      NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

      DOTween.To(() => ratio, x => ratio = x, 1, 1.2f).OnComplete(() =>
      {
        SmashEarth();
        WaitAndOpenHead(1).Forget();
      });

      while (!cancellationToken.IsCancellationRequested)
      {
        // After 1.5 s the stop-moving condition is lifted for the rest of the spin, and StopSkill
        // adds it back.
        if (Time.time - curTime > 1.5f)
        {
          MonsterStateController.RemoveStateCondition(MonsterState.StopMoveDuringAttack);
        }
        if (Time.time - curTime > 10f)
        {
          break;
        }
        // At _barrelSpeed 1 the ring turns 72° a second at the starting ratio of 0.2 and 360° a
        // second at full ratio.
        rotation += Time.deltaTime * 360 * _barrelSpeed * ratio;
        if (rotation > 360)
        {
          rotation -= 360;
          _hited.Clear();
        }
        for (int i = 0; i < _barrelList.Count; i++)
        {
          // Slots are spread evenly and shifted by rotation, so 4 barrels sit at 0°, 90°, 180° and
          // 270° plus the current rotation.
          Vector3 targetMoveRange = GetPosition(_attackScale, 360f / _barrelList.Count * i + rotation);
          var targetTween = _barrelMoveTween[i];
          BarrelInfo barrelInfo = _tweenDict[targetTween];
          // The follow time is 1.05 − TweenRatio seconds, so a new barrel trails its slot by about
          // a second and a sped-up one snaps there within 0.05 s.
          targetTween.ChangeEndValue(targetMoveRange, 1.05f - 1 * barrelInfo.TweenRatio, true).Restart();
          if (barrelInfo.IsFast)
          {
            BulletCheck();

            var targets = EntityManager.GetAttackTargetsInRange(
                Data.SkillAttackableType,
                _barrelScale,
                _tweenDict[targetTween].Barrel.position,
                0.64f,
                false);

            foreach (var target in targets)
            {
              if (!_hited.ContainsKey(target))
              {
                _hited.Add(target, target ? true : false);

                Vector2 diff = target.CenterPos - BossBase.CurrentEntity.CenterPos;
                Vector2 direction = diff.normalized * _knockBackForce;

                if (target is Player player && player.Item.IsGrounded)
                {
                  AttackTarget(target);

                  player.Item.RpcOnKick(player, direction);
                }
              }
            }
          }
        }
        await UniTask.Yield(cancellationToken);
      }
      StopSkill();
    }

    public override void StopSkill()
    {
      // Tweens must be killed before the lists are cleared, because with auto-kill off they would
      // otherwise stay alive.
      _barrelMoveTween.ForEach(x => x.Kill());
      _barrelMoveTween.Clear();
      _barrelList.Clear();

      _Wizard_Boss.OpenHead(false);

      MonsterStateController.AddStateCondition(MonsterState.StopMoveDuringAttack);

      base.StopSkill();
    }
    /// <summary>
    /// Holds per-barrel state for one spin: the barrel's transform, its follow ratio from 0 to 1,
    /// and whether it has reached hitting speed.
    /// </summary>
    class BarrelInfo
    {
      public Transform Barrel;

      public float TweenRatio;

      public bool IsFast;
    }


    void BulletCheckSmash()
    {
      foreach (var item in NetworkSingleton<BulletManager>.Instance.Bullets)
      {
        if (item.gameObject.activeSelf)
        {
          // Doubling y undoes the ring's halved height, so the distance test uses an ellipse that
          // matches the barrel ring.
          Vector2 diff = (Vector2)item.transform.position - BossBase.CurrentEntity.CenterPos;
          diff.y *= 2f;
          float sqrDistance = Vector2.SqrMagnitude(diff);

          
          // A plain radius that gets squared below: 1.5 + 1.4 = 2.9.
          float outerScale = _attackScale + _barrelScale * 2;
          if (sqrDistance > outerScale * outerScale)
            continue;

          item.Destroy();
          NetworkSingleton<EffectManager>.Instance.CreateEffect(_breakBulletEffect, item.transform.position, Quaternion.identity);
        }
      }
    }

    void BulletCheck()
    {
      foreach (var item in NetworkSingleton<BulletManager>.Instance.Bullets)
      {
        if (item.gameObject.activeSelf)
        {
          Vector2 diff = (Vector2)item.transform.position - BossBase.CurrentEntity.CenterPos;
          diff.y *= 2f;
          float sqrDistance = Vector2.SqrMagnitude(diff);

          // With the defaults the band runs from 0.1 (1.5 − 1.4) to 2.9, and bullets closer or
          // farther than that are left alone.
          float innerScale = _attackScale - _barrelScale * 2;
          float outerScale = _attackScale + _barrelScale * 2;

          if (sqrDistance < innerScale * innerScale || sqrDistance > outerScale * outerScale)
            continue;

          item.Destroy();
          NetworkSingleton<EffectManager>.Instance.CreateEffect(_breakBulletEffect, item.transform.position, Quaternion.identity);
        }
      }
    }

    private Vector2 GetPosition(float distance, float angleInDegrees)
    {
      float angleInRadians = angleInDegrees * Mathf.Deg2Rad;
      // Points lie on an ellipse half as tall as it is wide around the boss, so an angle of 90° at
      // distance 1.5 gives an offset of (0, 0.75).
      return distance * new Vector2(Mathf.Cos(angleInRadians), Mathf.Sin(angleInRadians) * 0.5f) + (Vector2)_Wizard_Boss.transform.position;
    }
  }
}
