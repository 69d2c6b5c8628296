// Stand-in for Cinemachine's core types: pipeline stages, camera state, lens and the live-camera registry.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Cinemachine
{
    public static class CinemachineCore
    {
        public enum Stage { Body, Aim, Noise, Finalize }

        internal static readonly List<CinemachineVirtualCameraBase> ActiveCameras = new();
    }

    public struct LensSettings
    {
        /// <summary>
        /// Holds orthographic size only; the real lens adds field of view.
        /// </summary>
        public float OrthographicSize;
    }

    public struct CameraState
    {
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public LensSettings Lens;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SaveDuringPlayAttribute : Attribute { }

    public class NoiseSettings : ScriptableObject { }
}
