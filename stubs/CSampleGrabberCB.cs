// Stand-in for the native DirectShow layer: the project's native CSampleGrabberCB took the samples of
// DirectShow's sample grabber. Here the graph hands its frames to the feedback directly.
using System;
using System.Runtime.InteropServices;
using Calvirel.BrabeLor.Common;

/// <summary>
/// The sample grabber's callback.
/// </summary>
public static class CSampleGrabberCB
{
    /// <summary>
    /// Hands the graph's samples on to the managed callback that it holds.
    /// </summary>
    public unsafe struct CFeedback
    {
        private IntPtr m_callback;

        public static CFeedback* Create(ISampleCallback callback)
        {
            CFeedback* p = (CFeedback*)NativeMemory.Alloc((nuint)sizeof(CFeedback));
            p->m_callback = GCHandle.ToIntPtr(GCHandle.Alloc(callback));
            return p;
        }

        public static void Release(CFeedback* pFeedback)
        {
            GCHandle.FromIntPtr(pFeedback->m_callback).Free();
            NativeMemory.Free(pFeedback);
        }

        public void UpdateSample(double seconds, byte* buffer, long size, int width, int height)
        {
            ISampleCallback callback = (ISampleCallback)GCHandle.FromIntPtr(m_callback).Target;
            callback.UpdateSample(seconds, (IntPtr)buffer, size, width, height);
        }
    }
}
