/*
 * Renders the attached camera by hand at the fixed-update rate rather than every frame: Start
 * turns off automatic rendering and FixedUpdate calls Render each physics step.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Prototype.Boss.SnowmanBoss {
    public class FixedUpdateRenderer : MonoBehaviour {
        private Camera _captureCamera;

        private void Awake() {
            _captureCamera = GetComponent<Camera>();
        }

        private void Start() {
            _captureCamera.enabled = false;
        }

        private void FixedUpdate() {
            if (_captureCamera == null) {
                return;
            }

            _captureCamera.Render();
        }
    }
}
