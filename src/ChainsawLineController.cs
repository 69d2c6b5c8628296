/*
 * Animates a starter rope, drawn by a LineRenderer from a shell transform to a hand transform,
 * with a handle object at the free end. SetTransforms stores both transforms and starts the
 * animation without awaiting it. The rope follows the hand for 0.2 seconds, then retracts into the
 * shell. Afterwards the line is hidden and the object returns itself to PoolManager.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;

public class ChainsawLineController : MonoBehaviour {
    private LineRenderer _lineRenderer;
    private Transform _shellTransform;
    private Transform _handTransform;
    
    /// <summary>
    /// Built from a Vector2, so z is 0; the same offset places both the rope end and the handle.
    /// </summary>
    private readonly Vector3 _lineOffset = new Vector2(-0.015f, -0.03f);
    
    [SerializeField]
    private Transform _ropeHandle;

    private void Awake() {
        _lineRenderer = GetComponent<LineRenderer>();
    }

    public void SetTransforms(Transform shellTransform, Transform handTransform ) {
        _shellTransform = shellTransform;
        _handTransform = handTransform;
        
        StarterRopeUpdate().Forget();
    }
    
    public void Kill() {
        PoolManager.Release(this);
    }

    private async UniTask StarterRopeUpdate() {
        // Both stay hidden for 0.1 seconds, so positions left from an earlier pooled use are not
        // shown before the loop writes new ones.
        _ropeHandle.gameObject.SetActive(false);
        _lineRenderer.enabled = false;
        await UniTask.WaitForSeconds(0.1f);
        _lineRenderer.enabled = true;
        _ropeHandle.gameObject.SetActive(true);
        _lineRenderer.positionCount = 2;
        float startTime = Time.time;
        while (startTime + 0.2f > Time.time) {
            // Unity's null check also catches destroyed transforms, and the task then ends at
            // once.
            if (_shellTransform == null || _handTransform == null) {
                return;
            }
            
            _lineRenderer.SetPosition(0, _shellTransform.position);
            _lineRenderer.SetPosition(1, _handTransform.position + _lineOffset);
            _ropeHandle.position = _handTransform.position + _lineOffset;
            // The handle turns toward the shell: with the shell straight above the hand, the
            // signed angle is 90, giving a z rotation of 180 degrees.
            _ropeHandle.rotation = Quaternion.Euler(0, 0, Vector2.SignedAngle(Vector2.right, _shellTransform.position - _handTransform.position) + 90f);
            await UniTask.Yield();
        }
        
        startTime = Time.time;
        var pos = _handTransform.position + _lineOffset;
        while (startTime + 0.4f > Time.time) {
            if (_shellTransform == null || _handTransform == null) {
                return;
            }

            // Each frame, pos moves toward the shell from its last value, so the retraction speeds
            // up. Once 0.3 s have passed, the factor exceeds 1 and Lerp clamps, so pos rests on
            // the shell for the rest of the 0.4 s phase.
            pos = Vector3.Lerp(pos, _shellTransform.position, (Time.time - startTime) / 0.3f);
            _lineRenderer.SetPosition(0, _shellTransform.position);
            _lineRenderer.SetPosition(1, pos);
            _ropeHandle.position = pos;
            _ropeHandle.rotation = Quaternion.Euler(0, 0, Vector2.SignedAngle(Vector2.right, _shellTransform.position - _handTransform.position) + 90f);
            await UniTask.Yield();
        }
        _lineRenderer.enabled = false;
        
        // Kill may already have released the object, so this check avoids a second release.
        if(!PoolManager.IsPooled(this)) {
            PoolManager.Release(this);
        }
    }
}
