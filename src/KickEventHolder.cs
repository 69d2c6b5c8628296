/*
 * Relays a kick to the root's PlayerKick, shaking the camera first for the locally owned player.
 */
using UnityEngine;

public class KickEventHolder : MonoBehaviour
{
    private PlayerKick _playerKick;
    private Player _player;

    private void Awake()
    {
        _playerKick = transform.root.GetComponent<PlayerKick>();
        _player = transform.root.GetComponent<Player>();
    }

    /// <summary>
    /// Returns silently if either root component is missing.
    /// </summary>
    protected void DoKick()
    {
        if (_player == null || _playerKick == null)
            return;

        if (_player.isOwned)
            MonoSingleton<ShakeCamera>.Instance.GoShake(2, 0.1f);

        _playerKick.OnKick();
    }
}
