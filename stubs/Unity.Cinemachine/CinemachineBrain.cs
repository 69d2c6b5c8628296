// Stand-in for Cinemachine's brain: on the main camera, it follows the live virtual camera with the highest priority.
using UnityEngine;

namespace Unity.Cinemachine
{
    public class CinemachineBrain : MonoBehaviour
    {
        public enum UpdateMethods { FixedUpdate, LateUpdate, SmartUpdate, ManualUpdate }

        public UpdateMethods UpdateMethod = UpdateMethods.SmartUpdate;

        private void FixedUpdate()
        {
            if (UpdateMethod == UpdateMethods.FixedUpdate) ManualUpdate();
        }

        private void LateUpdate()
        {
            if (UpdateMethod is UpdateMethods.LateUpdate or UpdateMethods.SmartUpdate) ManualUpdate();
        }

        public void ManualUpdate()
        {
            CinemachineVirtualCameraBase live = null;
            foreach (var vcam in CinemachineCore.ActiveCameras)
                if (vcam.isActiveAndEnabled && (live == null || vcam.Priority >= live.Priority)) live = vcam;
            if (live == null) return;
            // Cuts straight to the chosen camera with no blend, unlike Cinemachine, which blends
            // by its default blend.
            var state = live.UpdateState(Time.deltaTime);
            transform.position = state.RawPosition;
            transform.rotation = state.RawOrientation;
            if (TryGetComponent<Camera>(out var cam)) cam.orthographicSize = state.Lens.OrthographicSize;
        }
    }
}
