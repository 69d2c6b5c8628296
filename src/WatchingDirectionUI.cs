using UnityEngine;

/// <summary>
/// The arrow round the local player that points where the player is aiming. Auto-aim tints it red
/// while it has taken over the aim.
/// </summary>
public class WatchingDirectionUI : MonoBehaviour
{
    [SerializeField] private SpriteRenderer[] _renderers = System.Array.Empty<SpriteRenderer>();
    [SerializeField] private float _radius = 1f;
    private PlayerObjectController _owner;

    private void Awake()
    {
        _owner = GetComponentInParent<PlayerObjectController>();
    }

    private void LateUpdate()
    {
        var player = _owner != null ? _owner.Player : null;
        if (player == null || player.Watching == null) return;
        var direction = player.Watching.LookDirection;
        if (direction == Vector2.zero) return;
        transform.SetPositionAndRotation(player.CenterPos + direction.normalized * _radius,
            Quaternion.Euler(0f, 0f, Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg));
    }

    public void SetColor(Color color)
    {
        foreach (var spriteRenderer in _renderers)
        {
            spriteRenderer.color = color;
        }
    }
}
