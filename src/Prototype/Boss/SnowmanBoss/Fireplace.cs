/*
 * Keeps a static set of the fireplaces that are currently enabled, updated from OnEnable and
 * OnDisable, and lets a torch check whether it stands near any of them.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Prototype.Boss.SnowmanBoss
{
	public class Fireplace : MonoBehaviour
	{
		[SerializeField] private float range = 5f;

		public static IReadOnlyCollection<Fireplace> AllFireplaces => InternalFireplaces;

		private static readonly HashSet<Fireplace> InternalFireplaces = new();

		public static void UpdateTorchesInRange(Torch torch)
		{
			foreach (var fire in AllFireplaces)
			{
				Vector3 fireToTorch = torch.transform.position - fire.transform.position;
				// Dividing y by 0.64 stretches vertical offsets, so the zone is flattened: with
				// range 5, a torch directly above the fire reaches the edge at 3.2 units. Each
				// fireplace in range calls ResetRange again.
				fireToTorch.y /= 0.64f;
				if (Vector3.SqrMagnitude(fireToTorch) <= fire.range * fire.range)
					torch.ResetRange();
			}
		}

		private void OnEnable()
		{
			InternalFireplaces.Add(this);
		}

		private void OnDisable()
		{
			InternalFireplaces.Remove(this);
		}

		private void OnDrawGizmos()
		{
			Gizmos.color = Color.yellow;
			Gizmos.DrawWireSphere(transform.position, range);
		}
	}
}
