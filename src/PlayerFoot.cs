/*
 * Every frame, after updates, places this object at the player's center minus the item sprite's
 * offset.
 */
using UnityEngine;

public class PlayerFoot : MonoBehaviour
{
    private Player _player;

    private void Awake()
    {
        _player = GetComponentInParent<Player>();
    }

    private void LateUpdate()
    {
        transform.position = (Vector3)_player.CenterPos - _player.Item.itemSpriteTransformOffset;
    }
}
