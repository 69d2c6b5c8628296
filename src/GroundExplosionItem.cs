/*
 * On landing, the server explodes the item against the team set in the inspector, both teams by
 * default.
 */
using Cysharp.Threading.Tasks;

using Data;

using Mirror;

using UnityEngine;

public class GroundExplosionItem : GroundedItemEvent
{
	[SerializeField] TeamType _targetTeam = TeamType.Both;

	[SerializeField] ExplosionHandle explosionHandle;

	public override void GroundedEvent()
	{
		if (NetworkServer.active)
		{
			explosionHandle.CmdExplosion(Item, _targetTeam);
		}
	}
}
