/*
 * Runs a once-per-Init boss move for the battery boss: once health drops below half, Skill walks
 * the boss to the centre of WorldBound, adds a camera size calculator and fires the Increase
 * animation. Separately, the SetSkillLength hook starts WaitOnAttack. After the attack time, it
 * slides the generator and water pump apart on the server, tells clients to repeat the slide,
 * removes the camera calculator and ends the skill.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Mirror;
using UnityEngine;

public class BossSkill_IncreaseMap : BossSkillHolder
{
    private static readonly int IncreaseHash = Animator.StringToHash("Increase");

    [SerializeField] private float _moveDistance = 3f;
    [SerializeField] private float _moveDuration = 2f;

    private bool _isUsedSkill;

    private BatteryBoss _batteryBoss;

    /// <summary>
    /// True only before the skill has run since Init and while health is strictly under half of max
    /// health. With a max of 200, it opens at 99.9 health but not at 100.
    /// </summary>
    public override bool IsAttackable => !_isUsedSkill &&
        CurrentEntity.Health < CurrentEntity.Stat.MaxHealth.Value * 0.5f;

    public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch, CustomNetworkAnimator animator)
    {
        base.Init(bossBase, bossMove, bossWatch, animator);
        _isUsedSkill = false;
        // Init throws here unless the boss is a BatteryBoss, so the later generator and water pump
        // lookups have a BatteryBoss to read from.
        _batteryBoss = bossBase as BatteryBoss ??
                       throw new System.NullReferenceException("BatteryBoss is null. Ensure that the bossBase is of type BatteryBoss.");
    }

    /// <summary>
    /// Ignores length and speedMultiplier and uses only attackTime. The wait runs fire-and-forget,
    /// so this call returns at once.
    /// </summary>
    protected override void SetSkillLength(float length, float attackTime, float speedMultiplier)
    {
        WaitOnAttack(attackTime).Forget();
    }

    private async UniTask WaitOnAttack(float attackTime)
    {
        // Without a token source there is nothing to wait on, and StopSkill is not called from
        // this path.
        if (SkillCancellationTokenSource == null)
            return;

        await UniTask.WaitForSeconds(attackTime, cancellationToken: SkillCancellationTokenSource.Token);

        if (_batteryBoss == null)
        {
            StopSkill();
            return;
        }

        // Both objects must exist. If either is missing, the slide and its RPC are skipped, but
        // the camera reset and StopSkill still run.
        if (_batteryBoss.GeneratorHoler?.GeneratorInstance != null && _batteryBoss.GeneratorHoler.WaterPumpInstance != null)
        {
            Transform generatorTransform = _batteryBoss.GeneratorHoler.GeneratorInstance.transform;
            Transform waterPumpTransform = _batteryBoss.GeneratorHoler.WaterPumpInstance.transform;

            // The pump tween is not awaited, but it has the same duration and ease as the
            // generator tween awaited next, so both end together. With the defaults, each moves 3
            // units over 2 seconds, away from the other.
            waterPumpTransform.DOMoveX(waterPumpTransform.position.x - _moveDistance, _moveDuration)
                .SetEase(Ease.Linear);
            await generatorTransform.DOMoveX(generatorTransform.position.x + _moveDistance, _moveDuration)
                .SetEase(Ease.Linear);

            // Sent only after the server tween has finished, so clients start their own identical
            // slide about _moveDuration later.
            RpcMoveObject(_batteryBoss.GeneratorHoler.GeneratorInstance.GetComponent<NetworkIdentity>(),
                          _batteryBoss.GeneratorHoler.WaterPumpInstance.GetComponent<NetworkIdentity>());
        }

        if (Define.CinemachineCamera != null)
        {
            // Removes the calculator that Skill added under this same source, undoing that camera
            // change over the same 0.3 argument.
            await Define.CinemachineCamera.OrthographicSizeValue.RemoveCalculatorFromSource(this, 0.3f);
        }

        StopSkill();
    }

    [ClientRpc]
    private void RpcMoveObject(NetworkIdentity generator, NetworkIdentity waterPump)
    {
        // On a host, WaitOnAttack has already run the tween on this machine. Moving again here
        // would push the objects twice the distance.
        if (NetworkServer.active)
            return;

        if (generator != null && waterPump != null)
        {
            Transform generatorTransform = generator.transform;
            Transform waterPumpTransform = waterPump.transform;

            generatorTransform.DOMoveX(generatorTransform.position.x + _moveDistance, _moveDuration)
                .SetEase(Ease.Linear);
            waterPumpTransform.DOMoveX(waterPumpTransform.position.x - _moveDistance, _moveDuration)
                .SetEase(Ease.Linear);
        }
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
    {
        // Set first, so IsAttackable turns false even if the rest of the skill is cancelled.
        _isUsedSkill = true;

        await UniTask.Yield(cancellationToken: cancellationToken);

        BossAnimator.SetBool(BossMove.IsMove, true);

        // The distance is measured in 2D, so any z difference is ignored.
        Vector3 pos = (Vector3)WorldBound.Center;
        float distance = Vector2.Distance(CurrentEntity.transform.position, pos);
        // At 6 units a second the walk takes distance / 6 seconds. For 12 units it is 2, and the
        // wait below is also 2 seconds.
        float moveTime = distance / 6f; // 6m / s
        BossMove.MoveToTarget(pos, moveTime);
        Vector3 dir = pos - CurrentEntity.transform.position;
        dir = dir.normalized;
        BossWatch.SetWatchDir(dir);

        await UniTask.WaitForSeconds(moveTime, cancellationToken: cancellationToken);

        BossAnimator.SetBool(BossMove.IsMove, false);


        if (Define.CinemachineCamera != null)
        {
            // Value 9 with CalculateTypeEnum.Fix is registered with this component as its source,
            // which is the key WaitOnAttack later removes it by.
            await Define.CinemachineCamera.OrthographicSizeValue.AddCalculator(new LocalCalculatedValue.Calculator(this, 9, CalculateTypeEnum.Fix), 0.3f);
        }

        BossAnimator.SetTrigger(IncreaseHash);
    }
}
