/*
 * Makes one fist dash-punch its target. Skill pauses item throwing, shows a warning square and
 * backs the fist off for watchTime. It then dashes toward a point clamped inside the world bounds,
 * with a per-update range attack switched on. While that attack is on, the fist shoves grounded
 * items along the dash and attacks any Entity attached to them. Shortly before the dash ends, the
 * attack and particles are switched off and item throwing resumes, and StopSkill repeats this
 * cleanup for early exits. StartEffect and StopEffect are client RPCs that place and release the
 * dash particle, and Update keeps it rotated to Direction.
 */
using Mirror;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;

public class ControllableJap : ControllableSkillHolder
{
    [SerializeField] private float _attackRange = 1.5f;
    /// <summary>
    /// Items already shoved in the current dash. It is cleared at the start of each Skill, so an
    /// item is pushed at most once per dash.
    /// </summary>
    private List<Item> _attackedItem = new();

    [SerializeField] private ParticleSystem _skillParticle;
    MrFistWatch _mrFistWatch;
    MrFistBoss _mrFistBoss;

    static readonly int JapHash = Animator.StringToHash("Jap");
    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mrFistWatch = bossWatch as MrFistWatch ?? throw new System.InvalidOperationException("MrFistWatch is null");
        _mrFistBoss = bossBase as MrFistBoss ?? throw new System.InvalidOperationException("MrFistBoss is null");
    }

    /// <summary>
    /// Shrinks the world collider's bounds by boundDistance on every side and clamps the point into
    /// them. With bounds x from -10 to 10 and boundDistance 1.5, x may range from -8.5 to 8.5, so a
    /// target at x 12 becomes 8.5. The Vector2 converts to a Vector3 with z 0.
    /// </summary>
    private Vector3 ClampTargetPosition(Vector2 targetPosition, float boundDistance)
    {
        Bounds bounds = WorldBound.Collider2D.bounds;

        float minX = bounds.min.x + boundDistance;
        float maxX = bounds.max.x - boundDistance;
        float minY = bounds.min.y + boundDistance;
        float maxY = bounds.max.y - boundDistance;

        targetPosition.x = Mathf.Clamp(targetPosition.x, minX, maxX);
        targetPosition.y = Mathf.Clamp(targetPosition.y, minY, maxY);
        return targetPosition;
    }

    void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.red;
        // The circle is centred on the parent's position with the same radius as the hit checks.
        Gizmos.DrawWireSphere(transform.parent.position, _attackRange);
    }

    public override void StopSkill()
    {
        base.StopSkill();
        BossMove.StopMove();
        StopEffect();
        BossBase.CalculateCenter = BossBase.transform;
        // The off RPC is sent only if the range attack is still running, which happens when the
        // stop comes before the dash loop switched it off.
        if (IsAttackingUpdate)
        {
            RpcAttackInRangeUpdate(_attackRange, false, 0.766f);
        }
        // Item throwing, paused at the start of Skill, resumes on every stop path.
        _mrFistBoss.ItemThrowTask().Forget();
    }

    /// <summary>
    /// JapBothHand waits half of this, 0.6 s, before starting the other fist.
    /// </summary>
    public override float SkillDuration => 1.2f;

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        BossBase.CalculateCenter = BossBase.transform;
        _mrFistBoss.StopItemThrowTask();
        float watchTime = 0.5f;
        float moveTime = 0.7f;
        float moveLength = 8f;
        // With no target, or a dead LivingEntity target, the skill ends at once through StopSkill,
        // which still resumes item throwing.
        if (!Target || Target is LivingEntity target && target.IsDead)
        {
            StopSkill();
            return;
        }
        _attackedItem.Clear();
        Direction = (Vector2)(Target.transform.position - BossBase.transform.position).normalized;
        // A target exactly on the boss normalizes to zero, so the fist falls back to dashing
        // right.
        if (Direction == Vector2.zero) Direction = Vector2.right;
        Vector2 targetPosition = (Vector2)BossBase.transform.position + Direction * moveLength;
        // 애니매이션 시작
        BossAnimator.SetTrigger(JapHash);
        // 경고 장판 소환
        BossWatch.SetWatchDir(targetPosition - (Vector2)BossBase.transform.position, watchTime);
        // The warning square reaches 1.2 times the dash length, 9.6 units, past the unclamped end
        // point.
        Vector2 telePos = (Vector2)BossBase.transform.position + Direction * moveLength * 1.2f;
        WarningRangeManager.Instance.GetWarningRange(WarningType.SquareMiddle,
            BossBase.transform.position, telePos, watchTime, _attackRange, true, 0.5f, false, 0, CurrentEntity);
        Debug.DrawLine(BossBase.transform.position, targetPosition, Color.red, 3f);
        // 0.5초 동안 뒤로 이동
        BossMove.MoveToTarget((Vector2)BossBase.transform.position - Direction, watchTime, Ease.InOutCubic);

        await UniTask.WaitForSeconds(watchTime, cancellationToken: cancellationToken);
        StartEffect(Direction);
        // 0.5초 후에 targetPosition으로 8의 속도로 이동하기 시작

        Vector3 clampedTargetPosition = ClampTargetPosition(targetPosition, _attackRange);
        // mul shortens the dash time in step with the clamped path, keeping the speed of an
        // unclamped dash. If the path is 9 units unclamped and 4.5 after clamping, mul is 0.5 and
        // the move takes 0.35 s. Both distances are measured from the position after the back-off.
        float distance = Vector2.Distance(targetPosition, BossBase.transform.position);
        float mul = Vector2.Distance(clampedTargetPosition, BossBase.transform.position) / distance;
        BossMove.MoveToTarget(clampedTargetPosition, moveTime * mul, Ease.OutCubic);

        float currentTime = Time.time;
        RpcAttackInRangeUpdate(_attackRange, true, 0.766f);
        bool isOn = true;
        while (!cancellationToken.IsCancellationRequested)
        {
            // Switches the hit window off once, 0.6 s into the dash, which is 0.1 s before the
            // unscaled moveTime and independent of mul.
            if (isOn && Time.time - currentTime > moveTime - 0.1f)
            {
                isOn = false;
                RpcAttackInRangeUpdate(_attackRange, false, 0.766f);
                StopEffect();
                _mrFistBoss.ItemThrowTask().Forget();
            }

            // After moveTime the loop exits, and StopSkill below does the remaining cleanup.
            if (Time.time - currentTime > moveTime) // 만약 닿지 않으면 충돌체크 안함
            {
                break;
            }

            if (isOn)
            {
                List<Item> itemsInRange = ItemManager.GetItemsInRange(BossBase.transform.position, _attackRange);
                foreach (Item item in itemsInRange)
                {
                    if (!_attackedItem.Contains(item))
                    {
                        if (item.isPlayerItem || item.IgnorePush || item.id == "Item_FistMuzzle" || !item.IsGrounded)
                        {
                            continue;
                        }
                        // An item whose Entity was already hit is skipped without being thrown.
                        // Otherwise the entity is recorded in AttackedEntity only when
                        // AttackTarget returns true.
                        Entity entity = item.GetComponent<Entity>();
                        if (entity != null)
                        {
                            if (AttackedEntity.Contains(entity))
                            {
                                continue;
                            }
                            if (AttackTarget(entity))
                            {
                                AttackedEntity.Add(entity);
                            }
                        }
                        // Throws the item 8 units further along the dash. Marking it afterwards
                        // keeps it from being thrown again while it stays in range.
                        item.ThrowToPoint((Vector2)item.transform.position + Direction * 8f, 0.5f, 8, true, 0);
                        _attackedItem.Add(item);
                    }
                }
            }

            // A cancelled token throws here, so the StopSkill after the loop runs only when the
            // loop finishes normally.
            await UniTask.Yield(cancellationToken);
        }
        StopSkill();
    }

    protected override void AttackInRangeWithOffset(float range, Vector2 pos, bool withOutAttackedTarget = true, bool isBottomAttack = false)
    {
        List<Entity> targets = EntityManager.GetAttackTargetsInRange(Data.SkillAttackableType, range, pos, _mrFistWatch.YRatio, isBottomAttack);
        
        foreach (Entity target in targets)
        {
            Vector2 dir = ((Vector2)target.transform.position - pos).normalized;
            // A dot product below -0.3 puts the target more than about 107 degrees off the dash
            // direction, behind the fist, so it is skipped.
            if (Vector2.Dot(Direction, dir) < -0.3f) // 만약 몬스터와의 각도가 멀어? 그러면 공격하지 않음
            {
                continue;
            }
            // When withOutAttackedTarget is true, entities are hit regardless of AttackedEntity.
            // When it is false, entities already hit are skipped, and damage is applied only on
            // the server.
            if (withOutAttackedTarget || !AttackedEntity.Contains(target))
            {
                if (NetworkServer.active)
                {
                    OnEntityCollision(target, pos);
                }
            }
        }
    }

    protected override void Update()
    {
        base.Update();
        // The particle follows Direction only while the boss is attacking and the particle is
        // playing.
        if (BossBase.BossStatus == BossStatus.Attack && _skillParticle.isPlaying)
        {
            _skillParticle.transform.rotation = Quaternion.FromToRotation(Vector3.left, Direction);
        }
    }

    [ClientRpc]
    private void StartEffect(Vector2 dir)
    {
        MonoSingleton<SoundManager>.Instance.PlaySound(new SoundData
        {
            SoundEnum = SoundEnum.Fist_Dash,
            Volume = 0.5f,
            MinDistance = 5f,
            MaxDistance = 20f,
            Position = transform.position,
            IsRandomPitch = true
        });
        _skillParticle.transform.SetParent(transform);
        // The particle sits 0.8 units along dir with y scaled by YRatio, so dir (0,1) with YRatio
        // 0.5 gives local position (0, 0.4). The rotation uses the same scaled dir.
        dir.y *= _mrFistWatch.YRatio;
        _skillParticle.transform.SetLocalPositionAndRotation((Vector3)dir * 0.8f, Quaternion.FromToRotation(Vector3.left, dir));
        _skillParticle.transform.localScale = Vector3.one;
        _skillParticle.Play();
    }
    [ClientRpc]
    private void StopEffect()
    {
        // Unparenting the particle object stops it from following the fist after the dash.
        _skillParticle.transform.SetParent(null);
        _skillParticle.Stop();
    }
}
