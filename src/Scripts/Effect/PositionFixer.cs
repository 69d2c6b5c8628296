/*
 * Pushes this object's world position, and optionally its x scale as a range, into its renderer's
 * material each frame through the _Position and _Range shader properties. The renderer's material
 * instance is fetched on the first Update and destroyed along with this component.
 */
using UnityEngine;

namespace Scripts.Effect
{
    public class PositionFixer : MonoBehaviour
    {
        static readonly int Position = Shader.PropertyToID("_Position");
        static readonly int Range = Shader.PropertyToID("_Range");

        [SerializeField] private bool isSyncWithScale;

        private Material _material;

        private void Update()
        {
            InitializeMaterial();

            if (_material == null) return;

            var position = transform.position;

            _material.SetVector(Position, new Vector4(position.x, position.y, position.z, 1));

            if (isSyncWithScale)
            {
                // Only the x of lossyScale is used, so scaling on the other axes does not affect
                // the range.
                SetRange(transform.lossyScale.x);
            }
        }

        private void OnDestroy()
        {
            if (_material != null) Destroy(_material);
        }

        private void InitializeMaterial()
        {
            // ReferenceEquals bypasses Unity's null overload, so after one fetch this never runs
            // again, even if that material is later destroyed.
            if (!ReferenceEquals(_material, null)) return;

            var renderer = GetComponent<Renderer>();

            if (renderer == null)
            {
                Debug.LogWarning("PositionFixer requires a Renderer component.");
                return;
            }

            _material = renderer.material;
            // HideAndDontSave keeps the instance out of saving and automatic unloading, so
            // OnDestroy must free it.
            _material.hideFlags = HideFlags.HideAndDontSave;
        }

        public void SetRange(float rangeEffect)
        {
            if (_material == null)
            {
                Debug.LogWarning("Material is not initialized. Call InitializeMaterial() first.");
                return;
            }

            _material.SetFloat(Range, rangeEffect);
        }
    }
}
