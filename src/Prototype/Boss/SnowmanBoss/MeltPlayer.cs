/*
 * While _isLit is true, lowers the freezing stack of each player within 2 units every frame and
 * syncs the value to clients. It steps by frame time rather than by the physics step.
 */
using LastingEffects;
using R3;
using R3.Triggers;
using UnityEngine;
using System.Linq;

namespace Prototype.Boss.SnowmanBoss
{
	public class MeltPlayer : MonoBehaviour
	{
		[SerializeField] private float meltStrength = 1.2f;

		private readonly ReactiveProperty<bool> _isLit = new ReactiveProperty<bool>(false);

		private void Update()
		{
			if (!_isLit.Value)
				return;

			foreach (var player in PlayerManager.Players.Select(x => x.Player))
			{
				if (Vector2.SqrMagnitude(player.transform.position - transform.position) < 4f)
				{
					var freezingEffect = player.LastingEffectHolder.GetEffect<FreezingEffect>();
					if (freezingEffect != null)
					{
						freezingEffect.CurrentStack.Value -= Time.deltaTime * meltStrength;
						player.LastingEffectHolder.RpcSyncFreezingStack(freezingEffect.CurrentStack.Value);
					}
				}
			}
		}

		private void OnDrawGizmos()
		{
			Gizmos.color = Color.yellow;
			Gizmos.DrawWireSphere(transform.position, 2f);

			// Also draws the 2-unit sphere squashed to 0.64 height, the same vertical scale
			// Fireplace uses. The melt check itself uses the plain circle.
			Gizmos.matrix = Matrix4x4.TRS(transform.position, Quaternion.identity, new Vector3(1, 0.64f, 1));
			Gizmos.DrawWireSphere(Vector3.zero, 2f);
			Gizmos.matrix = Matrix4x4.identity;
		}
	}
}
