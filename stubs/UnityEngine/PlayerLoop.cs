// Stand-in for UnityEngine.LowLevel.PlayerLoop and the phase types of UnityEngine.PlayerLoop: the frame's systems, run by EngineDriver.Frame.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();
        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
        public IntPtr updateFunction;
        public IntPtr loopConditionFunction;
        public override string ToString() => type?.Name;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem s_Current = Engine.DefaultLoop();
        public static PlayerLoopSystem GetDefaultPlayerLoop() => Engine.DefaultLoop();
        /// <summary>
        /// The stored struct is returned as is, so its subSystemList array is the one this stub
        /// keeps: changing that array's elements changes the current loop without a call to
        /// SetPlayerLoop, whereas Unity builds a fresh copy on each call and applies edits only
        /// through SetPlayerLoop.
        /// </summary>
        public static PlayerLoopSystem GetCurrentPlayerLoop() => s_Current;
        public static void SetPlayerLoop(PlayerLoopSystem loop) => s_Current = loop;
    }
}

namespace UnityEngine.PlayerLoop
{
    public struct TimeUpdate { public struct WaitForLastPresentationAndUpdateTime { } }
    public struct Initialization
    {
        public struct ProfilerStartFrame { }
        public struct UpdateCameraMotionVectors { }
        public struct DirectorSampleTime { }
        public struct AsyncUploadTimeSlicedUpdate { }
        public struct SynchronizeState { }
        public struct SynchronizeInputs { }
        public struct XREarlyUpdate { }
    }
    public struct EarlyUpdate
    {
        public struct PollPlayerConnection { }
        public struct GpuTimestamp { }
        public struct UnityWebRequestUpdate { }
        public struct ExecuteMainThreadJobs { }
        public struct ProcessMouseInWindow { }
        public struct ClearIntermediateRenderers { }
        public struct ClearLines { }
        public struct PresentBeforeUpdate { }
        public struct ResetFrameStatsAfterPresent { }
        public struct UpdateAsyncReadbackManager { }
        public struct UpdateStreamingManager { }
        public struct UpdateTextureStreamingManager { }
        public struct UpdatePreloading { }
        public struct UpdateInputManager { }
        public struct RendererNotifyInvisible { }
        public struct PlayerCleanupCachedData { }
        public struct UpdateMainGameViewRect { }
        public struct UpdateCanvasRectTransform { }
        public struct XRUpdate { }
        public struct UpdateKinect { }
        public struct DeliverIosPlatformEvents { }
        public struct ProcessRemoteInput { }
        public struct ScriptRunDelayedStartupFrame { }
        public struct UpdateAllUnityWebStreams { }
        public struct ARCoreUpdate { }
        public struct PerformanceAnalyticsUpdate { }
    }
    public struct FixedUpdate
    {
        public struct ClearLines { }
        public struct NewInputFixedUpdate { }
        public struct DirectorFixedSampleTime { }
        public struct AudioFixedUpdate { }
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct DirectorFixedUpdate { }
        public struct LegacyFixedAnimationUpdate { }
        public struct XRFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct Physics2DFixedUpdate { }
        public struct PhysicsClothFixedUpdate { }
        public struct DirectorFixedUpdatePostPhysics { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }
    public struct PreUpdate
    {
        public struct PhysicsUpdate { }
        public struct Physics2DUpdate { }
        public struct CheckTexFieldInput { }
        public struct IMGUISendQueuedEvents { }
        public struct NewInputUpdate { }
        public struct SendMouseEvents { }
        public struct AIUpdate { }
        public struct WindUpdate { }
        public struct UpdateVideo { }
    }
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct ScriptRunDelayedTasks { }
        public struct DirectorUpdate { }
    }
    public struct PreLateUpdate
    {
        public struct AIUpdatePostScript { }
        public struct DirectorUpdateAnimationBegin { }
        public struct LegacyAnimationUpdate { }
        public struct DirectorUpdateAnimationEnd { }
        public struct DirectorDeferredEvaluate { }
        public struct UpdateNetworkManager { }
        public struct UpdateMasterServerInterface { }
        public struct EndGraphicsJobsAfterScriptUpdate { }
        public struct ParticleSystemBeginUpdateAll { }
        public struct ScriptRunBehaviourLateUpdate { }
        public struct ConstraintManagerUpdate { }
    }
    public struct PostLateUpdate
    {
        public struct PlayerSendFrameStarted { }
        public struct DirectorLateUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
        public struct PhysicsSkinnedClothBeginUpdate { }
        public struct UpdateRectTransform { }
        public struct PlayerUpdateCanvases { }
        public struct UpdateAudio { }
        public struct ParticleSystemEndUpdateAll { }
        public struct UpdateCustomRenderTextures { }
        public struct UpdateAllRenderers { }
        public struct UpdateLightProbeProxyVolumes { }
        public struct EnlightenRuntimeUpdate { }
        public struct UpdateAllSkinnedMeshes { }
        public struct ProcessWebSendMessages { }
        public struct SortingGroupsUpdate { }
        public struct UpdateVideoTextures { }
        public struct DirectorRenderImage { }
        public struct PlayerEmitCanvasGeometry { }
        public struct FinishFrameRendering { }
        public struct BatchModeUpdate { }
        public struct PlayerSendFrameComplete { }
        public struct UpdateCaptureScreenshot { }
        public struct PresentAfterDraw { }
        public struct ClearImmediateRenderers { }
        public struct XRPostPresent { }
        public struct UpdateResolution { }
        public struct InputEndFrame { }
        public struct GUIClearEvents { }
        public struct ShaderHandleErrors { }
        public struct ResetInputAxis { }
        public struct ThreadedLoadingDebug { }
        public struct ProfilerSynchronizeStats { }
        public struct MemoryFrameMaintenance { }
        public struct ExecuteGameCenterCallbacks { }
        public struct ProfilerEndFrame { }
        public struct PlayerSendFramePostPresent { }
        public struct PhysicsSkinnedClothFinishUpdate { }
        public struct TriggerEndOfFrameCallbacks { }
        public struct ObjectDispatcherPostLateUpdate { }
    }
}
