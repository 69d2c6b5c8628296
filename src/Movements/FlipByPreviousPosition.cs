/*
 * Flips a sprite to face its horizontal movement. The server derives IsWatchingLeft from x
 * displacement and sends it to clients only when it changes. Every instance then mirrors
 * renderRoot's x scale each frame.
 */
using Mirror;
using UnityEngine;

namespace Movements
{
    public class FlipByPreviousPosition : NetworkBehaviour, IWatching
    {
        [SerializeField] private bool isInvert;
        [SerializeField] private Transform renderRoot;
        [SerializeField] private float _minMoveThreshold = 0.01f;

        public bool IsWatchingLeft { get; set; }
        public bool IsLockedDirection { get; set; }
        public int LockCounter { get; set; }
        
        private Vector3 _prevPosition;
        private bool _lastIsWatchingLeft;

        private void Awake()
        {
            _prevPosition = transform.position;
        }
        
        private void Update()
        {
            if (NetworkServer.active)
            {
                // While the direction is locked, the server keeps the current facing and the
                // reference position.
                if (IsLockedDirection)
                    return;
                
                var currentPosition = transform.position;
                var diff = currentPosition.x - _prevPosition.x;
                
                // _prevPosition moves only once the threshold is crossed, so slow drift adds up
                // across frames until it counts.
                if (Mathf.Abs(diff) > _minMoveThreshold)
                {
                    // Moving left sets IsWatchingLeft to isInvert, and moving right sets it to the
                    // opposite.
                    if (diff < 0)
                        IsWatchingLeft = isInvert;
                    else if (diff > 0)
                        IsWatchingLeft = !isInvert;

                    if (_lastIsWatchingLeft != IsWatchingLeft)
                    {
                        _lastIsWatchingLeft = IsWatchingLeft;
                        RpcSyncIsWatchingLeft(IsWatchingLeft);
                    }
                    
                    _prevPosition = currentPosition;
                }
            }
            
            UpdateRender();
        }

        [ClientRpc]
        private void RpcSyncIsWatchingLeft(bool isLeft)
        {
            // On a host the server already holds the value, so the RPC is ignored there.
            if (NetworkServer.active)
                return;
            
            IsWatchingLeft = isLeft;
        }

        private void UpdateRender()
        {
            if (renderRoot == null)
                renderRoot = transform;

            var scale = renderRoot.localScale;
            // Overwrites any existing x scale with ±1: left facing gives 1, and any other facing
            // gives -1.
            scale.x = IsWatchingLeft ? 1 : -1;
            renderRoot.localScale = scale;
        }
    }
}
