/*
 * Every frame, in edit mode and play mode, copies one stored preset onto this object's local
 * transform. `CurrentTransformIndex` picks the preset, and three flags choose which of position,
 * rotation and scale get written.
 */
using UnityEngine;
using UnityEngine.Rendering;


[ExecuteAlways]
public class AnimationTransformControl : MonoBehaviour
{
    [SerializeField]
    public int CurrentTransformIndex = 0;

    [SerializeField]
    private bool _includeRotation = true;

    [SerializeField]
    private bool _includeScale = true;

    [SerializeField]
    private bool _includePosition = true;

    [SerializeField]
    private AnimationTransform[] _transforms = new AnimationTransform[2];

    public void ApplyTransform()
    {
        if(_transforms.Length == 0)
            return;

        // An out-of-range index leaves the transform untouched rather than throwing.
        if(CurrentTransformIndex < 0 || CurrentTransformIndex >= _transforms.Length)
            return;

        // This local shadows the component's `transform`, so the writes below use
        // `this.transform`.
        AnimationTransform transform = _transforms[CurrentTransformIndex];
        if (_includePosition)
        {
            this.transform.localPosition = transform.Position;
        }
        if (_includeRotation)
        {
            this.transform.localRotation = transform.Rotation;
        }
        if (_includeScale)
        {
            this.transform.localScale = transform.Scale;
        }
    }

    void Update()
    {
        ApplyTransform();
    }

    [System.Serializable]
    private struct AnimationTransform
    {
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Scale;
    }
}
