/*
 * Runs a hand-slam attack from the mole's current hole, hitting the current target's position a
 * set number of times. Each slam shows a delayed warning circle, then deals area damage, plays an
 * effect and throws out minions chosen by weight. The number of living minions is tracked through
 * their server death events. IsAttackable lets the skill be chosen only while that number stays
 * within twice the slam count. The skill ends by sending the mole underground and stopping the
 * ground effect.
 */
using System.Collections.Generic;
using System.Linq;

using Mirror;

using UnityEngine;

using Random = UnityEngine.Random;

using Cysharp.Threading.Tasks;
public class BossSkill_GroundHiHand : BossSkillHolder
{
	private static readonly int AttackHash = Animator.StringToHash("GroundHiHand");

	[SerializeField] private int _maxAttackCount = 10;

	[SerializeField] private float _attackDelay = 1f;

	[SerializeField] private float _attackEndDelay = 1f;

	[SerializeField] private float _handScale = 3f;
	[SerializeField] private GameObject _handEffectPrefab;
	[SerializeField] private List<SplitData> _splitDatas = new List<SplitData>();
	[SerializeField] private float _floorAngle = 45f;
	[SerializeField] private ParticleSystem _groundEffect;
	private float _totalWeight;
	private Vector2 _targetPos;
	/// <summary>
	/// Minions thrown out by this skill that are still alive; raised in SetEventEntity and lowered
	/// by each minion's death handler.
	/// </summary>
	private int _entityCount;
	public override int PhaseCondition => _mole.CurrentPhase;
	private float YRatio => Mathf.Abs(Mathf.Cos(_floorAngle * Mathf.Deg2Rad));
	/// <summary>
	/// With the default of 10 slams the limit is 20, and equal to 20 is still allowed.
	/// </summary>
	public override bool IsAttackable => _entityCount <= MaxEntityCount;
	private int MaxEntityCount => _maxAttackCount * 2;
	private Mole _mole;
	public override void Init(BossBase bossBase, BossMove bossMove, BossWatch bossWatch,
		CustomNetworkAnimator animator)
	{
		base.Init(bossBase, bossMove, bossWatch, animator);
		_mole = (Mole)bossBase;
		// Cached total of the weights, used as the range of each weighted draw; it is not
		// recalculated if _splitDatas changes after Init.
		_totalWeight = _splitDatas.Sum(x => x.weight);
	}

	private bool MiniEntityIsDead()
	{
		if (_entityCount <= 0)
		{
			return true;
		}
		return false;
	}

	private void SetEventEntity(LivingEntity entity)
	{
		_entityCount++;
		// Declared before it is assigned so the lambda can remove itself from the event, so each
		// minion lowers the count only once.
		LivingEntity.OnDeathDelegate onDead = null;
		onDead = a =>
		{
			_entityCount--;
			entity.OnServerDeadEvent -= onDead;
		};
		entity.OnServerDeadEvent += onDead;
	}

	private bool EntitiesIsDead()
	{
		if (_entityCount <= 0)
		{
			return true;
		}
		return false;
	}
    private async UniTask WaitAndSpawnWarning(Vector2 targetPosition, float delay)
    {
        await UniTask.WaitForSeconds(delay);
        // Draws at the _targetPos field as it is when the delay ends, not at the targetPosition
        // argument.
        NetworkSingleton<WarningRangeManager>.Instance.GetWarningRange(WarningType.Circle, _targetPos, _targetPos, _attackDelay, _handScale / 2f, true, YRatio);
    }

    protected override async UniTask Skill(System.Threading.CancellationToken cancellationToken)
	{
		_mole.SetState(Mole.MoleState.Digging);
		BossMove.MoveToTarget(_mole.CurrentHole.transform.position, 0f);
		RpcEffectOnOff(true);
		for (var i = 0; i < _maxAttackCount; i++)
		{
			// A target that has died is replaced by a new search before its position is read.
			if (Target is LivingEntity { IsDead: true })
			{
				Target = BossBase.SearchTarget.Search();
			}
			_targetPos = Target.transform.position;
			// The boss arrives after three quarters of the delay, so with a 1-second delay it is
			// in place at 0.75 s and the slam falls at 1 s.
			BossMove.MoveToTarget(_targetPos, _attackDelay * 3 / 4);
			WaitAndSpawnWarning(_targetPos,_attackDelay * 0.3f).Forget();
			await UniTask.WaitForSeconds(_attackDelay, cancellationToken: cancellationToken);
			_mole.SetState(Mole.MoleState.Hand);
			BossAnimator.SetTrigger(AttackHash);   
			RpcSpawnEffect(_targetPos);
			RpcAttackInRangePosition(_handScale / 2f, _targetPos, YRatio);
			
			// One weighted draw per spawned minion, redrawn at the start of each inner iteration.
			float random;
			for (var count = 0; count < Random.Range(2, 5); count++)
			{
				random = Random.Range(0f, _totalWeight);
				foreach (var data in _splitDatas)
				{
					// Subtracting weights in order picks an entry in proportion to its weight:
					// with weights 1 and 3 (total 4), a draw of 2.5 gives 1.5, then -1.5, so the
					// second entry is chosen.
					random -= data.weight;
					if (random <= 0)
					{
						var randomAngle = Random.Range(0f, 360f);
						// Launch direction is a random unit angle scaled to 0.8.
						var x = 0.8f * Mathf.Cos(randomAngle * Mathf.Deg2Rad);
						var y = 0.8f * Mathf.Sin(randomAngle * Mathf.Deg2Rad);
						var vec = new Vector2(x, y);
						var entity = EntityManager.Instance.DropEntity(data.entity, transform.position, vec, height: 4f, duration: 0.9f, summonType: SummonType.Monster);
						BossBase.SummonedEntities.Add(entity);
						SetEventEntity(entity);
						break;
					}
				}
			}
			ShakeCamera.Instance.GoShake(2f, 0.5f);
			await UniTask.WaitForSeconds(_attackEndDelay, cancellationToken: cancellationToken);
			_mole.SetState(Mole.MoleState.Digging);
		}

		await UniTask.WaitForSeconds(0.7f, cancellationToken: cancellationToken);
		OnAttackEnd();
	}

	public override void OnAttackEnd()
	{
		base.OnAttackEnd();
		_mole.SetState(Mole.MoleState.Underground);
		StopSkill();
	}

	public override void StopSkill()
	{
		base.StopSkill();
		RpcEffectOnOff(false);
	}


	[ClientRpc]
	private void RpcSpawnEffect(Vector2 pos)
	{
		EffectManager.Instance.CreateEffect(_handEffectPrefab, pos);
	}
	[ClientRpc]
	private void RpcEffectOnOff(bool isOn)
	{
		var emission = _groundEffect.emission;
		emission.enabled = isOn;
	}

	[System.Serializable]
	private struct SplitData
	{
		public Entity entity;
		public float weight;
	}
}
