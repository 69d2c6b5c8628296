/*
 * Runs the mole boss's dig attack. Skill builds one target point per dig for the current phase and
 * starts a DigGo for each point, one every _digTime seconds. Each DigGo shows a warning, moves the
 * boss, spawns a hole, then damages and pushes grounded items around the point. After the last dig
 * plus _digDelay + _digTime, OnAttackEnd sends the mole underground and stops the skill. The
 * cooldown also waits for the mole's DigAble flag.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class BossSkill_DigHole : BossSkillHolder
{
    [SerializeField] private float _digTime = 1f;
    [SerializeField] private float _digDelay = 0.5f;
    [SerializeField] private float _digRange = 8f;

    private Mole _mole;
    private List<Vector2> _positions = new();

    private static readonly int DigHoleHash = Animator.StringToHash("DigHole");

    /// <summary>
    /// SkillCoolTimeField of -1 means use Data.CoolTime instead. The skill counts as ready only
    /// when that cooldown has elapsed and the mole reports DigAble.
    /// </summary>
    public override bool IsCoolTime => CurrentCoolTime >= (SkillCoolTimeField == -1f
                                           ? Data.CoolTime
                                           : SkillCoolTimeField) &&
                                       _mole.DigAble;

    public override int PhaseCondition => _mole.CurrentPhase;

    public override void Init(BossBase bossBase,
        BossMove bossMove,
        BossWatch bossWatch,
        CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _mole = bossBase as Mole;
        _mole.CalculateCenter = bossBase.CurrentEntity.Center;
    }

    public override void OnAttackEnd()
    {
        base.OnAttackEnd();
        _mole.SetState(Mole.MoleState.Underground);
        StopSkill();
    }


    private void GenerateRandomPositions()
    {
        _positions.Clear();

        // Splits the full circle into equal sectors, one per dig. For example, MaxDigCount 4 gives
        // 90° sectors starting at 0°, 90°, 180° and 270°.
        float sectorAngle = 360f / _mole.CurrentPhaserInfo.MaxDigCount;

        // A single dig skips the sector logic and goes to the world centre.
        if (_mole.CurrentPhaserInfo.MaxDigCount == 1)
        {
            _positions.Add(WorldBound.GetCenterPos());
            return;
        }

        for (int i = 0; i < _mole.CurrentPhaserInfo.MaxDigCount; i++)
        {
            float startAngle = i * sectorAngle;
            Vector2 randomPos = GetRandomPositionInSector(startAngle, sectorAngle);
            _positions.Add(randomPos);
        }
    }

    private Vector2 GetRandomPositionInSector(float startAngle, float angleStep)
    {
        float randomAngle = UnityEngine.Random.Range(startAngle, startAngle + angleStep);
        // Raising a uniform value to the 0.4 power biases the radius outward. A roll of 0.5
        // becomes about 0.758, so r is about 6.06 with the default _digRange of 8.
        float r = Mathf.Pow(UnityEngine.Random.Range(0f, 1f), 0.4f) * _digRange;
        float offsetX = r * Mathf.Cos(randomAngle * Mathf.Deg2Rad);
        float offsetY = r * Mathf.Sin(randomAngle * Mathf.Deg2Rad);

        // Adds a further offset of half SkillScale along the sector's bisector. This pushes every
        // point outward from the centre by one hit radius.
        return new Vector2(offsetX, offsetY) + WorldBound.GetCenterPos() +
               new Vector2(Mathf.Cos((startAngle + angleStep / 2) * Mathf.Deg2Rad),
                   Mathf.Sin((startAngle + angleStep / 2) * Mathf.Deg2Rad)).normalized * (SkillScale / 2);
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        GenerateRandomPositions();
        _mole.SetState(Mole.MoleState.Ground);
        for (int i = 0; i < _mole.CurrentPhaserInfo.MaxDigCount; i++)
        {
            Vector2 pos = _positions[i];
            // Not awaited, so digs overlap. Each dig strikes _digDelay after its own warning
            // appears, while the loop moves on after _digTime.
            DigGo(pos, cancellationToken).Forget();
            await UniTask.WaitForSeconds(_digTime, cancellationToken: cancellationToken);
        }

        // Example with 3 digs, _digTime 1 and _digDelay 0.5: digs start at 0, 1 and 2, and the
        // loop ends at 3. The last dig strikes at 2.5, and the skill ends at 4.5.
        await UniTask.WaitForSeconds(_digDelay + _digTime, cancellationToken: cancellationToken);
        OnAttackEnd();
    }

    private async UniTask DigGo(Vector2 pos, System.Threading.CancellationToken cancellationToken)
    {
        // The warning circle lasts exactly _digDelay and has radius SkillScale / 2, the same
        // radius used for the hit below.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, pos, pos, _digDelay, SkillScale / 2, true);
        await UniTask.WaitForSeconds(_digDelay, cancellationToken: cancellationToken);

        BossMove.MoveToTarget(pos);

        BossAnimator.SetTrigger(DigHoleHash);

        Hole hole = _mole.SpawnHole(pos);
        hole.IsUsing = true;
        _mole.CurrentHole = hole;
        // Marks the hole as in use for _digTime. This wait takes no cancellation token, so
        // stopping the skill does not cut it short.
        WaitAFewSecond(hole).Forget();
        List<Item> itemsInRange = ItemManager.GetItemsInRange(pos, SkillScale / 2);
        foreach (Item item in itemsInRange)
        {
            if (!item.IgnorePush)
            {
                if (item.IsGrounded)
                {
                    Entity entity = item.GetComponent<Entity>();
                    if (entity != null)
                    {
                        // Entities already hit by this attack, and player items, are skipped
                        // entirely. The continue also skips the push below.
                        if (AttackedEntity.Contains(entity) || item.isPlayerItem)
                        {
                            continue;
                        }

                        if (AttackTarget(entity))
                        {
                            AttackedEntity.Add(entity);
                        }
                    }

                    // Throws each item 2 units straight away from the dig point. An item exactly
                    // on the point gets a zero direction and stays where it is.
                    Vector2 direction = (Vector2)item.transform.position - pos;
                    Vector2 directionNormalized = direction.normalized;
                    item.ThrowToPoint((Vector2)item.transform.position + directionNormalized * 2, 0.5f, 8f);
                }
            }
        }

        MonoSingleton<ShakeCamera>.Instance.GoShake(2f, 0.5f);
        RpcAttackInRangePosition(SkillScale / 2f, pos, 0.766f, true, DamageType.Melee);
        await UniTask.WaitForSeconds(_digTime, cancellationToken: cancellationToken);
    }

    private async UniTask WaitAFewSecond(Hole hole)
    {
        await UniTask.WaitForSeconds(_digTime);
        hole.IsUsing = false;
    }
}
