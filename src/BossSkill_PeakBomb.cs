/*
 * Extends the dig attack with a volley of bombs thrown from the boss's shot points to random spots
 * around it. After digging up it holds for a second. On the attack event, each entry in
 * _bulletInfos gets a circular warning and a bullet that flies to that spot and explodes through
 * Explosion. OnCreateEffect plays every system in _downParticleSystems before the base effect.
 * OnAttackEnd stops the skill and puts the boss back in the ground.
 */
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using ZLinq;

public class BossSkill_PeakBomb : OresterSkill_DigAttack
{
    [SerializeField]
    private float _skillRange = 5;

    [SerializeField]
    private List<OrestarBulletInfo> _bulletInfos = new List<OrestarBulletInfo>();

    [SerializeField]
    private List<ParticleSystem> _downParticleSystems;

    /// <summary>
    /// Angle in degrees, kept across volleys, so each bomb's angle builds on the previous one.
    /// </summary>
    private float _rotation;

    protected override async UniTask DigUp(CancellationToken cancellationToken)
    {
        base.DigUp(cancellationToken);
        await UniTask.Delay(1000, cancellationToken: cancellationToken);
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }

    public override void OnAttack()
    {
        ShotOreBullet();
    }

    private void ShotOreBullet()
    {
        foreach (OrestarBulletInfo orestarBulletInfo in _bulletInfos)
        {
            // Adding 90 to 180 degrees each time keeps consecutive bombs at least a quarter turn
            // apart around the boss.
            _rotation += Random.Range(90f, 180f);
            // Distance from the boss is drawn between 2 and _skillRange.
            float range = Random.Range(2f, _skillRange);
            Vector2 pos = GetPosition(range, _rotation);

            WarningRange warningRange = NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(
                //경고 범위 표시 생성
                WarningType.Circle,
                pos,
                pos,
                1.5f,
                SkillScale / 2f,
                false
            );
            NetworkSingleton<WarningRangeManager>.Instance.SpawnWarningRange(warningRange);

            //BossBullet 총알 생성
            OresterBullet bullet =
                NetworkSingleton<BulletManager>.Instance.CreateBullet(
                    orestarBulletInfo.ShotTransform.position,
                    pos,
                    BulletType.OreBossBullet,
                    SkillScale / 2f,
                    1.5f,
                    GetAttackEvent(Vector3.zero, 1f).Build()
                ) as OresterBullet;
            // CreateBullet must return an OresterBullet for BulletType.OreBossBullet; otherwise
            // the as cast yields null and this line throws.
            bullet.AttackRange = SkillScale / 2f;
            bullet.Fire(pos);
            bullet.BulletExplosionEvent = Explosion;
        }
    }

    public override void OnCreateEffect()
    {
        foreach (var downParticleSystem in _downParticleSystems)
        {
            downParticleSystem.Play();
        }
        base.OnCreateEffect();
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        StopSkill();
        OresterBoss.SetState(OresterBoss.OresterState.InTheGround);
    }

    private Vector2 GetPosition(float distance, float angleInDegrees)
    {
        // Converts polar to world coordinates: distance 3 at 90 degrees gives about (0,3) added to
        // the boss position.
        float angleInRadians = angleInDegrees * Mathf.Deg2Rad;

        return distance
                   * new Vector2(Mathf.Cos(angleInRadians), Mathf.Sin(angleInRadians))
               + (Vector2)BossBase.transform.position;
    }

    [System.Serializable]
    public class OrestarBulletInfo
    {
        public Sprite Sprite;
        public Transform ShotTransform;
    }
}
