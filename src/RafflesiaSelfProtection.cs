/*
 * Spike skill that turns on the boss's hide state and watch targeting before firing. It finishes
 * synchronously and always reports itself as weaved.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Random = UnityEngine.Random;

public class RafflesiaSelfProtection : BossSkill_Spike
{
	protected override UniTask Skill(CancellationToken cancellationToken)
	{
		RafflesiaBoss?.IsHideActive(true);
		RafflesiaWatch?.SetWatchCurrentTarget(true);
		Shot();
		return UniTask.CompletedTask;
	}

	public override void OnAttackEnd()
	{
		base.OnAttackEnd();
	}

	public override bool Weaved() => true;
}
