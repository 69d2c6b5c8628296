/*
 * Makes a networked entity ride along with a boss wall at a fixed offset: SetWall, sent to
 * clients, attaches it and, once the entity finishes initializing, freezes, hides and makes it
 * invincible; RpcStopFollowingWall detaches it and lifts those states if it is alive and active.
 */
using Mirror;
using UnityEngine;

public class WallPusher : NetworkBehaviour
{
    WallBossWall _wall;
    Vector2 _offset;
    
    Entity _entity;
    
    public Entity GetEntity()
    {
        if (_entity != null)
            return _entity;
        _entity = gameObject.GetComponent<Entity>();
        return _entity;
    }

    [ClientRpc]
    public void SetWall(WallBossWall wall, Vector2 offset)
    {
        _wall = wall;
        _offset = offset;
        var entity = GetEntity();
        if (entity is LivingEntity livingEntity)
        {
            livingEntity.OnLivingEntityInitialized += () =>
            {
                livingEntity.IsFreeze = true;
                livingEntity.IsInvincible = true;
                livingEntity.IsHide.Active(this);
            };
        }

        // Called once here so the pusher snaps to its place before the next frame.
        Update();
    }

    [ClientRpc]
    public void RpcStopFollowingWall()
    {
        _wall = null;
        if (GetEntity() is LivingEntity { IsDead: false } livingEntity && livingEntity.gameObject.activeInHierarchy)
        {
            livingEntity.IsFreeze = false;
            livingEntity.IsInvincible = false;
            livingEntity.IsHide.DeActive(this);
        }
    }

    private void Update()
    {
        if (_wall == null)
            return;
        transform.position = _wall.transform.position + (Vector3)_offset;
    }
}
