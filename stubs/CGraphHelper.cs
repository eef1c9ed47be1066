// Stand-in for the native DirectShow layer: the project's native CGraphHelper drove a DirectShow filter
// graph onto the video and sound devices, which cannot be had here. This one steps through the timeline's
// frames on a worker thread, in real time for playback and as fast as it can when writing a file.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// The state of a graph, as DirectShow's.
/// </summary>
public enum _FilterState
{
    State_Stopped = 0,
    State_Paused = 1,
    State_Running = 2
}

/// <summary>
/// The graph that plays a timeline, or writes it into a file.
/// </summary>
public unsafe struct CGraphHelper
{
    private sealed class State
    {
        public CTimeline* Timeline;
        public CSampleGrabberCB.CFeedback* Feedback;
        public IntPtr GraphEvent;
        public _FilterState FilterState;
        public long Position;
        public Thread Worker;
        public FileStream File;
        public long Step = CTimeline.FrameTime;
    }

    private IntPtr m_state;

    private State Data
    {
        get { return (State)GCHandle.FromIntPtr(m_state).Target; }
    }

    public static CGraphHelper* Create()
    {
        CGraphHelper* p = (CGraphHelper*)NativeMemory.Alloc((nuint)sizeof(CGraphHelper));
        p->m_state = GCHandle.ToIntPtr(GCHandle.Alloc(new State()));
        return p;
    }

    public void Release()
    {
        this.StopWithWait();
        this.Data.File?.Dispose();
        GCHandle.FromIntPtr(m_state).Free();
        NativeMemory.Free(Unsafe.AsPointer(ref this));
    }

    /// <summary>
    /// The playback graph of the timeline; it keeps its position.
    /// </summary>
    public int RenderTimeline(CTimeline* pTimeline, CSampleGrabberCB.CFeedback* pFeedback, IntPtr graphEvent)
    {
        State state = this.Data;

        lock (state)
        {
            state.Timeline = pTimeline;
            state.Feedback = pFeedback;
            state.GraphEvent = graphEvent;
        }

        return 0;
    }

    /// <summary>
    /// The export graph: once run, it writes the timeline's frames into the file, every second frame for SmallSize (2).
    /// </summary>
    public int RenderToFile(CTimeline* pTimeline, CSampleGrabberCB.CFeedback* pFeedback, string file, int option, IntPtr graphEvent)
    {
        State state = this.Data;

        try
        {
            state.File = new FileStream(file, FileMode.Create);
        }
        catch (Exception)
        {
            return CTimeline.E_FAIL;
        }

        state.Step = option == 2 ? 2 * CTimeline.FrameTime : CTimeline.FrameTime;
        return this.RenderTimeline(pTimeline, pFeedback, graphEvent);
    }

    public int Run()
    {
        State state = this.Data;

        lock (state)
        {
            state.FilterState = _FilterState.State_Running;

            if (state.Worker == null)
            {
                state.Worker = new Thread(Work) { IsBackground = true };
                state.Worker.Start(state);
            }
        }

        return 0;
    }

    public int Pause()
    {
        return this.SetState(_FilterState.State_Paused);
    }

    /// <summary>
    /// Stops the graph; the position stays where it is.
    /// </summary>
    public int Stop()
    {
        return this.SetState(_FilterState.State_Stopped);
    }

    public int StopWithWait()
    {
        State state = this.Data;
        Thread worker;

        lock (state)
        {
            state.FilterState = _FilterState.State_Stopped;
            worker = state.Worker;
        }

        worker?.Join();
        return 0;
    }

    public int GoToTime(long time)
    {
        State state = this.Data;

        lock (state)
        {
            state.Position = time;
        }

        return 0;
    }

    public _FilterState GetState()
    {
        return this.Data.FilterState;
    }

    public long GetCurrentTime()
    {
        return this.Data.Position;
    }

    private int SetState(_FilterState filterState)
    {
        State state = this.Data;

        lock (state)
        {
            state.FilterState = filterState;
        }

        return 0;
    }

    /// <summary>
    /// The worker: renders the frame at the position, hands it to the feedback (and the file), calls the
    /// graph event and steps; at the timeline's length it stops by itself and calls the graph event.
    /// </summary>
    private static void Work(object value)
    {
        State state = (State)value;

        while (true)
        {
            lock (state)
            {
                bool atEnd = state.FilterState == _FilterState.State_Running && state.Position >= state.Timeline->Length;

                if (atEnd)
                {
                    state.FilterState = _FilterState.State_Stopped;
                }

                if (state.FilterState != _FilterState.State_Running)
                {
                    if (state.FilterState == _FilterState.State_Stopped)
                    {
                        state.File?.Dispose();
                        state.File = null;
                    }

                    state.Worker = null;

                    if (atEnd)
                    {
                        ((delegate* unmanaged<void>)state.GraphEvent)();
                    }

                    return;
                }

                byte* frame = state.Timeline->RenderBitmapAt(state.Position);
                state.File?.Write(new ReadOnlySpan<byte>(frame, CTimeline.FrameSize));
                state.Feedback->UpdateSample(state.Position / 1e7, frame, CTimeline.FrameSize, CTimeline.Width, CTimeline.Height);
                state.Position += state.Step;
                ((delegate* unmanaged<void>)state.GraphEvent)();
            }

            if (state.File == null)
            {
                Thread.Sleep((int)(CTimeline.FrameTime / TimeSpan.TicksPerMillisecond));
            }
        }
    }
}
