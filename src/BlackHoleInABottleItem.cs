/*
 * Breaking the bottle makes the server take a pooled network black hole and set it up for a
 * player: that player's attack targets plus players, their team, a pull force, half the explosive
 * radius and a fifth of the player's base attack damage. The player is the item's previous holder,
 * or, with no previous holder, the entity recorded from a non-throw break.
 */
using Data.Items;
using CyvaVan.Data;
using CyvaVan.Util;
using Mirror;
using UnityEngine;
using Traits;

public class BlackHoleInABottleItem : BreakHandle, IWithData<Explosive>
{
    [SerializeField] private float _blackHoleForce = 0.8f;
    
    private Entity _entity;
    private readonly LazyResource<ExecutionBlackHole> _blackHole = "Network/BlackHole";

    public Explosive Data { get; set; }

    public override void OnBreak(AttackEvent attackEvent)
    {
        base.OnBreak(attackEvent);

        // Throw breaks leave _entity unchanged; only other damage types record the attacker.
        if (!attackEvent.damageType.HasFlagNonAlloc(DamageType.ItemThrow))
        {
            _entity = attackEvent.attacker;
        }

        if (NetworkServer.active)
        {
            SpawnBlackhole();
        }
    }


    private void SpawnBlackhole()
    {
        // If neither source gives a Player, no black hole is spawned.
        Player player = Item.PrevHolder == null ? _entity as Player : Item.PrevHolder.CurrentEntity as Player;

        if (player != null)
        {
            ExecutionBlackHole blackHoleObject = NetworkPoolManager.Get(_blackHole.Value, Item.itemSpriteTransform.position, Quaternion.identity);

            blackHoleObject.targetEntityType = player.AttackTargets | EntityType.Player;
            blackHoleObject.teamType = player.Team;
            blackHoleObject.blackHoleForce = _blackHoleForce;
            // Data.Radius 4 gives a black hole radius of 2; the RPC below is passed the same half
            // radius and force.
            blackHoleObject.blackHoleRadius = Data.Radius / 2f;
            blackHoleObject.caster = player;

            // Example: a base attack damage of 50 gives 10 damage.
            blackHoleObject.damage = 0.2f * player.Stat.AttackDamage.BaseValue;

            blackHoleObject.RpcInitialize(player, Data.Radius / 2f, _blackHoleForce, 3f, Vector2.zero);
        }
    }
}
