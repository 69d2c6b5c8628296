/*
 * Keeps a mask on/off flag and the object's x/y position in sync across every material of the
 * listed mesh renderers. IsEnabled is reference-counted, so several callers can each switch the
 * mask on, and it only turns off after as many offs as ons. Update pushes the position every
 * frame.
 */
using System;
using UnityEngine;

namespace Prototype.Boss.DiceBoss
{
    public class SyncMaskProperty : MonoBehaviour
    {
        [SerializeField]
        private MeshRenderer[] meshRenderers = Array.Empty<MeshRenderer>();

        private int _enableCounter;

        public bool IsEnabled
        {
            get => _enableCounter > 0;
            set
            {
                if (value)
                {
                    _enableCounter++;
                }
                else
                {
                    _enableCounter--;
                }

                // Extra offs are clamped at zero: true, true, false leaves the count at 1 with the
                // mask on, and one more false takes it to 0 and writes the flag off.
                if (_enableCounter < 0)
                {
                    _enableCounter = 0;
                }

                if (_enableCounter == 0)
                {
                    OnDisable();
                    return;
                }

                if (_enableCounter == 1 && value)
                {
                    OnEnable();
                }
            }
        }

        private void SetBoolToMaterials(int propertyHash, bool value)
        {
            foreach (var meshRenderer in meshRenderers)
            {
                // Renderer.materials returns this renderer's own material instances, so the values
                // do not touch shared material assets.
                foreach (var mat in meshRenderer.materials)
                {
                    mat.SetInt(propertyHash, value ? 1 : 0);
                }
            }
        }

        private void SetVector2ToMaterials(string propertyName, Vector2 value)
        {
            foreach (var meshRenderer in meshRenderers)
            {
                foreach (var mat in meshRenderer.materials)
                {
                    mat.SetVector(propertyName, value);
                }
            }
        }

        private void OnEnable()
        {
            SetBoolToMaterials(ShaderHash._MaskEnabled, IsEnabled);
        }

        private void OnDisable()
        {
            SetBoolToMaterials(ShaderHash._MaskEnabled, false);
        }

        private void Update()
        {
            var pos = transform.position;
            SetVector2ToMaterials("_MaskPosition", new Vector2(pos.x, pos.y));
        }
    }
}
