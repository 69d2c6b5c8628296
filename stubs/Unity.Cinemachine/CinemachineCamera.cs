// Stand-in for Cinemachine's virtual cameras: a camera holds its settings and, when live, works out where the real camera goes.
using UnityEngine;

namespace Unity.Cinemachine
{
    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public int Priority;
        public Transform Follow;
        public Transform LookAt;

        protected virtual void OnEnable()
        {
            CinemachineCore.ActiveCameras.Remove(this);
            CinemachineCore.ActiveCameras.Add(this);
        }

        protected virtual void OnDisable() => CinemachineCore.ActiveCameras.Remove(this);

        public virtual void OnTargetObjectWarped(Transform target, Vector3 positionDelta)
        {
            if (target == Follow) transform.position += positionDelta;
        }

        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            transform.position = pos;
            transform.rotation = rot;
        }

        internal abstract CameraState UpdateState(float deltaTime);
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public LensSettings Lens = new() { OrthographicSize = 5f };

        public CinemachineComponentBase GetCinemachineComponent(CinemachineCore.Stage stage)
        {
            foreach (var c in GetComponents<CinemachineComponentBase>())
                if (c.Stage == stage) return c;
            return null;
        }

        internal override CameraState UpdateState(float deltaTime)
        {
            var state = new CameraState { RawPosition = transform.position, RawOrientation = transform.rotation, Lens = Lens };
            var components = GetComponents<CinemachineComponentBase>();
            var extensions = GetComponents<CinemachineExtension>();
            for (var stage = CinemachineCore.Stage.Body; stage <= CinemachineCore.Stage.Finalize; stage++)
            {
                foreach (var c in components)
                    if (c.enabled && c.Stage == stage) c.MutateCameraState(this, ref state, deltaTime);
                foreach (var e in extensions)
                    if (e.enabled) e.InvokePostPipelineStageCallback(this, stage, ref state, deltaTime);
            }
            transform.position = state.RawPosition;
            transform.rotation = state.RawOrientation;
            return state;
        }
    }

    public abstract class CinemachineComponentBase : MonoBehaviour
    {
        internal abstract CinemachineCore.Stage Stage { get; }

        internal virtual void MutateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime) { }
    }

    public class CinemachinePositionComposer : CinemachineComponentBase
    {
        public Vector3 TargetOffset;
        public Vector3 Damping = Vector3.one;
        private const float CameraDistance = 10f;

        internal override CinemachineCore.Stage Stage => CinemachineCore.Stage.Body;

        public void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            transform.position = pos;
            transform.rotation = rot;
        }

        internal override void MutateCameraState(CinemachineVirtualCameraBase vcam, ref CameraState state, float deltaTime)
        {
            if (vcam.Follow == null) return;
            // Snaps to the target at a fixed distance of 10 with Damping and composition ignored,
            // unlike Cinemachine, which damps the move and exposes CameraDistance.
            state.RawPosition = vcam.Follow.position + TargetOffset + new Vector3(0f, 0f, -CameraDistance);
        }
    }

    public class CinemachineBasicMultiChannelPerlin : CinemachineComponentBase
    {
        public NoiseSettings NoiseProfile;
        public float AmplitudeGain = 1f;
        public float FrequencyGain = 1f;

        /// <summary>
        /// Adds no noise here; Cinemachine's version shakes the camera with NoiseProfile scaled by
        /// the gains.
        /// </summary>
        internal override CinemachineCore.Stage Stage => CinemachineCore.Stage.Noise;
    }

    public abstract class CinemachineExtension : MonoBehaviour
    {
        protected abstract void PostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime);

        internal void InvokePostPipelineStageCallback(CinemachineVirtualCameraBase vcam, CinemachineCore.Stage stage, ref CameraState state, float deltaTime)
            => PostPipelineStageCallback(vcam, stage, ref state, deltaTime);
    }
}
