/*
 * Runs a boss attack that fires fans of lightning bullets linked by damaging electric lines, with
 * the server driving the skill and clients replaying the visuals. Skill first moves the boss to a
 * chosen spot, then each round picks a target and a random fan pattern, sends it to clients
 * through RpcBullet and spawns the same fan locally through SpawnBullets. SpawnBullets shakes the
 * new bullets in place, pairs each bullet with the next one, then starts one ShotBullet task per
 * bullet without awaiting it. All bullets, their directions and the lines are kept in shared
 * collections so ResetBullets can release everything at skill start or on the boss's death.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_ChainLightningBullet : BossSkillHolder
{
    //변수 리스트
    [SerializeField]
    private GameObject _lightningBulletPrefab; //전기탄 프리팹

    [SerializeField]
    private LineRenderer _electricLineRendererPrefab; //전기라인 프리팹

    [SerializeField]
    private Transform _firePoint; //탄 발사 위치

    [SerializeField]
    private bool _loop; //연결 루프 유무

    [SerializeField]
    private SoundEnum _shootSound;

    //생성된 탄들 리스트
    [SerializeField]
    private List<GameObject> _lightningBullets = new();

    //흔들기 변수들
    [SerializeField]
    private float _shakeDuration = 0.4f;

    [SerializeField]
    private float _shakeStrength = 0.2f;

    //탄 관련 변수
    [SerializeField]
    private float _bulletLifeTime = 4f;

    [SerializeField]
    private float _bulletSpeed = 4f;

    [SerializeField]
    private float _bulletShotEndWait = 1f;

    [SerializeField]
    private float _loopCount = 3f;

    [SerializeField]
    private float _loopInterval = 0.2f;

    //탄 방향
    private readonly Dictionary<GameObject, Vector3> _bulletDirections = new(); //탄 방향 저장

    //생성된 전기 라인들
    private readonly List<LineRenderer> _electricLines = new();

    //따라가는 타입 관련 변수
    [SerializeField]
    private float _runSpeed = 4f;

    [SerializeField]
    private PositionType _positionType;

    /// <summary>
    /// One fan pattern: Count bullets spaced BetweenAngle degrees apart, centred on the aim
    /// direction.
    /// </summary>
    [Serializable]

    private struct BulletInfo
    {
        public int Count;
        public float BetweenAngle;
    }

    [SerializeField]
    private List<BulletInfo> _bulletInfo = new();

    [Serializable]
    enum PositionType
    {
        ChasePlayer,
        Center,
    }

    protected readonly RaycastHit2D[] Results = new RaycastHit2D[10];

    private BatteryBoss _batteryBoss;

    /// <summary>
    /// Token for the shake loops in SpawnBullets; ResetBullets cancels it and replaces it with a
    /// new one, so a reset stops any fan still shaking.
    /// </summary>
    private CancellationTokenSource _bulletCancellationTokenSource;
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        CurrentEntity.OnServerDeadEvent += OnServerDead;
        _bulletCancellationTokenSource?.Cancel();
        _bulletCancellationTokenSource = new CancellationTokenSource();
        // The cast throws if the boss is not a BatteryBoss, because targeting, shocking and the
        // generator lookup all rely on it.
        _batteryBoss = bossBase as BatteryBoss ?? throw new InvalidCastException("Invalid boss type");
    }

    private void OnServerDead(AttackEvent attackEvent)
    {
        RpcOnDead();
    }

    /// <summary>
    /// Runs on clients, so pooled bullets and lines on every client are released when the boss dies
    /// on the server.
    /// </summary>
    [ClientRpc]
    private void RpcOnDead()
    {
        ResetBullets();
    }

    /// <summary>
    /// Releases only entries that are not null, then empties all three collections; flights already
    /// running end when their bullet is no longer active in the hierarchy.
    /// </summary>
    private void ResetBullets()
    {
        _lightningBullets
            .FindAll(bullet => bullet != null)
            .ForEach(bullet => PoolManager.Release(bullet));

        _electricLines
            .FindAll(lineRenderer => lineRenderer != null)
            .ForEach(lineRenderer => PoolManager.Release(lineRenderer));

        _lightningBullets.Clear();
        _bulletDirections.Clear();
        _electricLines.Clear();
        
        _bulletCancellationTokenSource?.Cancel();
        _bulletCancellationTokenSource = new CancellationTokenSource();
    }

    [ClientRpc]
    private void RpcOnStartSkill()
    {
        // The server already reset itself in Skill before sending this call.
        if (NetworkServer.active) return; //서버면 스킵
        ResetBullets();
    }

    /// <summary>
    /// Throws instead of returning nulls when either object is missing, so Skill never measures
    /// distance to a missing object.
    /// </summary>
    private (ConsentPlugItem consent, ConsentPlugItem plug) GetConsentAndPlug()
    {
        var consent = _batteryBoss.GeneratorHoler?.GeneratorInstance?.GetComponent<IConsentBehaviour>()
            .Consent;
        var plug = _batteryBoss.GeneratorHoler?.WaterPumpInstance?.GetComponent<IPlugBehaviour>().Plug;
        
        if (consent == null || plug == null)
        {
            throw new NullReferenceException(
                "Consent or Plug is null. Ensure that the GeneratorInstance and WaterPumpInstance have the required components.");
        }
        
        return (plug, consent);
    }
    protected override async UniTask Skill(CancellationToken cancellationToken)
    {
        await UniTask.Yield(cancellationToken);
        
        // Moving phase: the boss walks at _runSpeed to movePosition, which defaults to its current
        // spot, giving a zero move time.
        BossAnimator.SetBool(BossMove.IsMove, true);
        Vector3 movePosition = BossBase.transform.position;
        if (_positionType == PositionType.Center)
        {
            movePosition = WorldBound.Center; //맵의 가운데로 추적
        }
        else if (_positionType == PositionType.ChasePlayer)
        {
            var (consent, plug) = GetConsentAndPlug();

            float distanceToConsent = Vector2.Distance(consent.transform.position, BossBase.transform.position);
            float distanceToPlug = Vector2.Distance(plug.transform.position, BossBase.transform.position);

            // Keeps the boss 3 units from a nearby object, pushing it out along the line from the
            // object through the boss; from 2 units away it moves back 1 unit.
            if (distanceToConsent < 3f)
            {
                movePosition = consent.transform.position -
                             (consent.transform.position - BossBase.transform.position).normalized *
                             3f;
            }
            else if (distanceToPlug < 3f)
            {
                movePosition = plug.transform.position -
                             (plug.transform.position - BossBase.transform.position).normalized * 3f;
            }
        }

        // Duration comes from distance over speed, e.g. 8 units at a run speed of 4 gives 2
        // seconds, so the pace is the same for any distance.
        float moveTime = Vector2.Distance(BossBase.transform.position, movePosition) / _runSpeed;
        BossMove.MoveToTarget(movePosition, moveTime, Ease.Linear);

        var moveDirection = (movePosition - BossBase.transform.position).normalized;
        BossWatch.SetWatchDir(moveDirection);
        
        await UniTask.WaitForSeconds(moveTime, cancellationToken: cancellationToken);

        BossAnimator.SetBool(BossMove.IsMove, false);
        
        // Clears bullets left from a previous cast on the server, and RpcOnStartSkill does the
        // same on clients.
        ResetBullets();
        RpcOnStartSkill();

        for (int i = 0; i < _loopCount; i++)
        {
            Target = _batteryBoss.GetTargetEntity();
            
            // With no target left the skill ends at once and fires nothing more.
            if(Target == null)
            {
                StopSkill();
                return;
            }
            
            Direction = (Target.transform.position - transform.position).normalized;
            BossWatch.SetWatchDir(Direction);

            // Each round picks a random pattern; the server sends the same index to clients so
            // every side spawns an identical fan.
            var idx = UnityEngine.Random.Range(0, _bulletInfo.Count);
            RpcBullet(Direction, idx);
            
            await SpawnBullets(Direction, idx);
            // No pause after the last round, so only _bulletShotEndWait separates it from
            // StopSkill.
            if (i != _loopCount - 1)
            {
                await UniTask.WaitForSeconds(_loopInterval,cancellationToken: cancellationToken);
            }
        }
        
        await UniTask.WaitForSeconds(_bulletShotEndWait, cancellationToken: cancellationToken);
        StopSkill();
    }
    
    [ClientRpc]
    private async void RpcBullet(Vector2 direction, int index)
    {
        // The server spawns its own fan in Skill, so only clients spawn here.
        if (NetworkServer.active) return; //서버면 스킵
        Direction = direction;
        await SpawnBullets(direction, index);
    }

    private async UniTask SpawnBullets(Vector2 direction, int index)
    {
        // With no token source yet, Init has not run and nothing is spawned.
        if (_bulletCancellationTokenSource == null) return;

        var bulletInfo = _bulletInfo[index];
        
        // Fan angles are centred on the aim: Count 3 with BetweenAngle 20 gives a start of -20, so
        // bullets fly at -20, 0 and 20 degrees.
        float startingZRotation = -(bulletInfo.BetweenAngle * (bulletInfo.Count - 1)) / 2;
        
        var bulletList = new List<GameObject>();

        //생성
        for (var i = 0; i < bulletInfo.Count; i++)
        {
            var rotation = Quaternion.Euler(0f, 0f, startingZRotation + bulletInfo.BetweenAngle * i);
            var shootingDirection = rotation * direction;
            // shootingDirection has the same length as the aim direction, so each bullet starts
            // one unit out from the fire point when the aim is normalised.
            var spawnPos = _firePoint.position + shootingDirection;
            
            var bullet = PoolManager.Get<GameObject>(_lightningBulletPrefab, spawnPos, Quaternion.identity);
            _bulletDirections[bullet] = shootingDirection;
            
            // 초기 방향을 향하도록 스케일 조정
            var scaleMultiplier = shootingDirection.x < 0 ? 1f : -1f;
            bullet.transform.localScale = new Vector3(scaleMultiplier * Mathf.Abs(bullet.transform.localScale.x),
                bullet.transform.localScale.y, 1f);

            bulletList.Add(bullet);
        }

        // Bullets are tracked from their spawn, so a reset during the shake releases them too.
        _lightningBullets.AddRange(bulletList);

        float startTime = Time.time;

        //진동
        while (Time.time - startTime < _shakeDuration)
        {
            // The jitter radius grows linearly from zero to _shakeStrength over _shakeDuration,
            // and each bullet shakes around its spawn point.
            float currentStrength = Mathf.Lerp(0, _shakeStrength, (Time.time - startTime) / _shakeDuration);
            foreach (var bullet  in bulletList)
            {
                bullet.transform.position =
                    _firePoint.position + _bulletDirections[bullet] + UnityEngine.Random.insideUnitSphere * currentStrength;
            }

            await UniTask.Yield(_bulletCancellationTokenSource.Token);
        }

        //다음 탄 정보
        var targets = new Dictionary<GameObject, GameObject>();
        for (int i = 0; i < bulletList.Count; i++)
        {
            // Bullet i links to bullet i+1, so a fan of N bullets makes N-1 lines; with _loop and
            // more than two bullets the last one links back to the first and closes the ring.
            if (i < bulletList.Count - 1)
            {
                targets[bulletList[i]] = bulletList[i + 1];
            }
            
            else if (_loop && bulletList.Count > 2) //루프일떄
            {
                targets[bulletList[i]] = bulletList[0]; //처음 탄으로 향함
            }
        }

        //발사
        foreach (var bullet in bulletList)
        {
            // Flights run in parallel and are not awaited, so the next round can start while these
            // bullets are still flying.
            ShotBullet(bullet, targets.ContainsKey(bullet) ? targets[bullet] : null).Forget();
        }
    }

    private async UniTask ShotBullet(GameObject bullet, GameObject targetBullet = null)
    {
        // A boss whose lifetime has ended does not fire.
        if (BossBase.LifetimeCancellationToken.IsCancellationRequested)
        {
            return;
        }
        
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
            { SoundEnum = _shootSound, AudioType = AudioType.SFX ,Volume = 0.6f,MinDistance = 8f,MaxDistance = 25f,Position = CurrentEntity.CenterPos,IsRandomPitch = true});
        
        // Resets the bullet to its unshaken spawn point before it moves.
        bullet.transform.position = _firePoint.position + _bulletDirections[bullet];
        
        float startTime = Time.time;

        LineRenderer lineRenderer = null;
        //전기선 생성
        if (targetBullet != null)
        {
            // Only a bullet with a link partner owns a line, and the line is tracked so a reset
            // can release it.
            lineRenderer = PoolManager.Get(_electricLineRendererPrefab);
            _electricLines.Add(lineRenderer);

            lineRenderer.positionCount = 2;
        }

        // Each bullet's line hits an entity at most once during its flight, even though the
        // linecast runs every frame.
        var attackedTarget = new List<Entity>();
        while (!BossBase.LifetimeCancellationToken.IsCancellationRequested &&
               Time.time - startTime < _bulletLifeTime) //일정 시간 동안 이동
        {
            // Ends the flight early once the bullet is no longer active in the hierarchy.
            if (!bullet.activeInHierarchy) break;
            
            //탄 이동
            bullet.transform.position += _bulletDirections[bullet] * Time.deltaTime * _bulletSpeed;

            // Damage and line drawing stop while the partner bullet is inactive, but this bullet
            // keeps moving.
            if (targetBullet != null && targetBullet.activeInHierarchy)
            {
                //서버일 경우 판정
                if (NetworkServer.active)
                {
                    // Hit detection runs only on the server, along the segment between the two
                    // linked bullets.
                    var results = Physics2D.LinecastAll(bullet.transform.position, targetBullet.transform.position);
                    for (int i = 0; i < results.Length; i++)
                    {
                        Entity entity = MonoSingleton<EntityManager>.Instance.GetEntityByCollider(results[i].collider);

                        if (entity != null && !attackedTarget.Contains(entity))
                        {
                            // Invincible entities are skipped without being recorded, so they can
                            // still be hit on a later frame once they stop being invincible.
                            if (entity is LivingEntity { IsInvincible: false } livingEntity)
                            {
                                if (AttackTarget(livingEntity))
                                {
                                    //플레이어가 맞을 경우 짜릿하게 충격!
                                    if (livingEntity is Player player)
                                    {
                                        _batteryBoss.ShockPlayer(player);
                                    }
                                }

                                // The entity is recorded even if AttackTarget returns false, so it
                                // is not tried again by this line.
                                attackedTarget.Add(livingEntity);
                            }
                        }
                    }
                }
              
                //전기선 표시 (서버랑 클라에서 둘 다)
                if (lineRenderer != null)
                {
                    lineRenderer.SetPosition(0, bullet.transform.position);
                    lineRenderer.SetPosition(1, targetBullet.transform.position);
                }
            }
            
            await UniTask.Yield(BossBase.LifetimeCancellationToken);
        }

        //끄기
        if (bullet.activeInHierarchy)
        {
            PoolManager.Release(bullet);
        }

        if (_bulletDirections.ContainsKey(bullet))
        {
            _bulletDirections.Remove(bullet);
        }
        
        if (_lightningBullets.Contains(bullet))
        {
            _lightningBullets.Remove(bullet);
        }
        
        if (lineRenderer)
        {
            PoolManager.Release(lineRenderer);

            if (_electricLines.Contains(lineRenderer))
            {
                _electricLines.Remove(lineRenderer);
            }
        }
    }

    public override void StopSkill()
    {
        base.StopSkill();
    }
    
    public override bool Weaved() => true;
}
