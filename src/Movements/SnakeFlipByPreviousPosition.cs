/*
 * Faces an object by its horizontal travel and sets renderRoot's x scale to 1 when watching left,
 * -1 otherwise. The reference position only advances once x has moved beyond _minMoveThreshold, so
 * slow drift adds up until it crosses. While locked neither facing nor the reference changes, so
 * the first delta after unlocking spans the whole lock.
 */
using UnityEngine;

namespace Movements {
public class SnakeFlipByPreviousPosition : MonoBehaviour, IWatching
{
    [SerializeField] private float _minMoveThreshold = 0.01f;
    [SerializeField] private bool isInvert;
    [SerializeField] private Transform renderRoot;

    private Vector3 _prevPosition;

    private void Awake() {
        _prevPosition = transform.position;
    }

    private void Update() {
        if(IsLockedDirection)
            return;
        
        var curPos = transform.position;
        var deltaX = curPos.x - _prevPosition.x;

        if (Mathf.Abs(deltaX) > _minMoveThreshold) {
            switch (deltaX) {
                case < 0 :IsWatchingLeft = isInvert; 
                    break;
                case > 0: IsWatchingLeft = !isInvert;
                    break;
            }

            _prevPosition = curPos;
        }
        
        UpdateRender();
    }

    public bool IsWatchingLeft { get; set; }
    /// <summary>
    /// A plain flag here; LockCounter doesn't affect it.
    /// </summary>
    public bool IsLockedDirection { get; set; }
    public int LockCounter { get; set; }

    private void UpdateRender() {
        if (renderRoot == null) {
            renderRoot = transform;
        }
        var localScale = renderRoot.localScale;
        localScale.x = IsWatchingLeft ? 1 : -1;
        renderRoot.localScale = localScale;
    }
}
}
