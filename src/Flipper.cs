using UnityEngine;

/// <summary>
/// Mirrors its transform on x to face left or right; an inverted rig (art drawn facing left)
/// mirrors the other way.
/// </summary>
public class Flipper : MonoBehaviour
{
    [SerializeField] private bool isInvert = true;

    private bool _isWatchingLeft;

    public bool IsWatchingLeft
    {
        get => _isWatchingLeft;
        set
        {
            _isWatchingLeft = value;
            var scale = transform.localScale;
            scale.x = Mathf.Abs(scale.x) * (value ^ isInvert ? -1f : 1f);
            transform.localScale = scale;
        }
    }
}
