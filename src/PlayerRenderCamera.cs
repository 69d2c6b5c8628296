/*
 * Moves this object to the local player's position plus a serialized offset every LateUpdate,
 * after that frame's movement.
 */
using UnityEngine;

public class PlayerRenderCamera : MonoBehaviour
{
    [SerializeField] private Vector3 _offset = new(-0.15f, 0f, -10f);
    private Transform _player;

    private void Start()
    {
        // The player is looked up once, so LocalPlayer.Player must already exist when Start runs.
        _player = LocalPlayer.Player.transform;
    }

    private void LateUpdate()
    {
        transform.position = _player.transform.position + _offset;
    }
}
