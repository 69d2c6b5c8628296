// Stand-in for UnityEngine.GL and UnityEngine.Rendering.AsyncGPUReadback: nothing is drawn; a readback answers at once with the texture's blank texels.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        readonly int m_Length;
        internal AsyncGPUReadbackRequest(int length) => m_Length = length;
        public bool done => true;
        public bool hasError => false;
        /// <summary>
        /// There is one element per texel whatever T is; Unity sizes it as the data's bytes over
        /// T's size.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct => new(m_Length, Allocator.Temp);
    }

    public static class AsyncGPUReadback
    {
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
        {
            var request = new AsyncGPUReadbackRequest(Math.Max(1, src.width >> mipIndex) * Math.Max(1, src.height >> mipIndex));
            callback?.Invoke(request);
            return request;
        }
    }
}
