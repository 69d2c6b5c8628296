/*
 * On each kick, unless the owner has Trait_DragonKick, lays three flame floor patches one unit
 * apart in the facing direction. The floor helper then calls OnFlameTick for entities standing on
 * them, and on the server each living one gets a burn stack of BurnTime. A directly kicked entity
 * that the player can attack is also burned on the server. The blue or normal flame prefab follows
 * Owner.IsBlueFlame at each spawn, and CmdCreateFlame relays a single patch to every client
 * through RpcCreateFlame.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Helpers;
using CyvaVan.Util;
using LastingEffects;
using Mirror;
using UnityEngine;

namespace Traits;

public class FlameKick : Trait
{
    private readonly LazyResource<GameObject> _flameFloorEffect = new("Network/FlameFloor");
    private readonly LazyResource<GameObject> _blueFlameFloorEffect = new("Network/BlueFlameFloor");

    private KickTraitHelper _kickTraitHelper;
    private FloorEffectHelper _floorEffectHelper;
    /// <summary>
    /// Also used as each spawned patch's duration argument.
    /// </summary>
    private float BurnTime => Data.Params[0];

    protected override void OnRpcApply()
    {
        Player.Kick.OnKickEntity += OnKick;
        Player.Kick.OnKickToeEvent += OnKickPreProcess;

        _kickTraitHelper = KickTraitHelper.Create(this, Player);
        _kickTraitHelper.RpcApply();

        var effect = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
        _floorEffectHelper = FloorEffectHelper.Create(OnFlameTick, Player.AttackTargets,
            effect.GetComponent<GroupFart>(), 0.5f, int.MaxValue, TraitCancellationToken, Player);
    }

    private void OnKickPreProcess(Vector3 toePos)
    {
        if (Owner.IsHaveTrait("Trait_DragonKick", true))
        {
            return;
        }

        // Only horizontal: a positive x faces right, and anything else, zero included, faces left.
        var direction = Player.Watching.direction.normalized.x > 0 ? Vector2.right : Vector2.left;
        SpawnFlamesAsync(direction, toePos).Forget();
    }

    private async UniTask SpawnFlamesAsync(Vector2 direction, Vector2 startPos)
    {
        var effect = Owner.IsBlueFlame ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
        _floorEffectHelper.Effect = effect.GetComponent<GroupFart>();

        var previousPos = startPos;

        for (var i = 0; i < 3; i++)
        {
            _floorEffectHelper.Spawn(previousPos, 0.6f, BurnTime);
            // From a toe at (2, 3) facing right, patches land at (2, 3), (3, 3) and (4, 3); the
            // toe's z was dropped when it was passed in as a Vector2.
            previousPos += direction;
            await UniTask.WaitForSeconds(0.05f, cancellationToken: TraitCancellationToken);
        }
    }

    private void OnFlameTick(IEnumerable<Entity> entities)
    {
        // Clients receive ticks too, but only the server adds burn stacks.
        if (!NetworkServer.active)
        {
            return;
        }

        foreach (var entity in entities)
        {
            if (entity is LivingEntity livingEntity)
            {
                livingEntity.LastingEffectHolder.Add(new BurnStackEffect(Player, BurnTime));
            }
        }
    }

    private void OnKick(AttackEvent attackEvent)
    {
        if (!NetworkServer.active)
        {
            return;
        }

        if (attackEvent.target is LivingEntity target && Player.CanAttack(target))
        {
            target.LastingEffectHolder.Add(new BurnStackEffect(Player, BurnTime));
            this.TriggerActivateTraitServer();
        }
    }

    /// <summary>
    /// With requiresAuthority false, Mirror lets any client call this, not just the owner.
    /// </summary>
    [Command(requiresAuthority = false)]
    public void CmdCreateFlame(Vector2 pos)
    {
        RpcCreateFlame(pos);
    }

    [ClientRpc]
    private void RpcCreateFlame(Vector2 pos)
    {
        if (!Player)
        {
            return;
        }

        // The ?? binds tighter than ?:, so a missing Owner counts as not blue.
        var effect = Owner?.IsBlueFlame ?? false ? _blueFlameFloorEffect.Value : _flameFloorEffect.Value;
        _floorEffectHelper.Effect = effect.GetComponent<GroupFart>();
        _floorEffectHelper.Spawn(pos, 0.6f, BurnTime);
    }

    protected override void OnRpcRemove()
    {
        Player.Kick.OnKickEntity -= OnKick;
        Player.Kick.OnKickToeEvent -= OnKickPreProcess;
        _kickTraitHelper?.Dispose();
        _floorEffectHelper.Dispose();
    }
}
