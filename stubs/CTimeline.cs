// Stand-in for the native DirectShow layer: the project's native CTimeline drove DirectShow's editing
// timeline and decoders, which cannot be had here. This one composes 160 x 120 BGRA frames itself: a media
// file's bytes, repeated, are its picture; audio sources count in the length but are not heard.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

/// <summary>
/// The timeline of a movie: colour, media, audio and effect sources, rendered into one frame buffer.
/// </summary>
public unsafe struct CTimeline
{
    public const int Width = 160;
    public const int Height = 120;
    public const int FrameSize = Width * Height * 4;

    /// <summary>The time of one frame in ticks: 25 frames a second.</summary>
    public const long FrameTime = 400000;

    public const int E_FAIL = unchecked((int)0x80004005);

    private enum Kind
    {
        Picture,
        Audio,
        Effect
    }

    private sealed class Source
    {
        public Kind Kind;
        public byte[] Data;
        public long Start;
        public long Stop;
        public long MediaStart;
    }

    private sealed class State
    {
        public readonly List<Source> Sources = new List<Source>();
        public readonly byte* Buffer = (byte*)NativeMemory.Alloc(FrameSize);
        public bool EnableEffects = true;
        public long Length;
    }

    private static readonly Source s_black = new Source { Data = BitConverter.GetBytes(0xFF000000u) };

    private IntPtr m_state;

    private State Data
    {
        get { return (State)GCHandle.FromIntPtr(m_state).Target; }
    }

    /// <summary>The length of the timeline in ticks, as GenerateTimeline set it.</summary>
    internal long Length
    {
        get { return this.Data.Length; }
    }

    public static CTimeline* Create()
    {
        CTimeline* p = (CTimeline*)NativeMemory.Alloc((nuint)sizeof(CTimeline));
        p->m_state = GCHandle.ToIntPtr(GCHandle.Alloc(new State()));
        return p;
    }

    public void Release()
    {
        GCHandle handle = GCHandle.FromIntPtr(m_state);
        NativeMemory.Free(((State)handle.Target).Buffer);
        handle.Free();
        NativeMemory.Free(Unsafe.AsPointer(ref this));
    }

    public int AddImageSource(uint argb, long start, long stop)
    {
        return this.Add(Kind.Picture, BitConverter.GetBytes(argb), start, stop, 0);
    }

    public int AddMediaSource(string file, long start, long stop, long mediaStart)
    {
        return this.Add(Kind.Picture, file, start, stop, mediaStart);
    }

    public int AddAudioSource(string file, long start, long stop)
    {
        return this.Add(Kind.Audio, file, start, stop, 0);
    }

    public int AddEffect(string file, long start, long stop)
    {
        return this.Add(Kind.Effect, file, start, stop, 0);
    }

    private int Add(Kind kind, string file, long start, long stop, long mediaStart)
    {
        byte[] data;

        try
        {
            data = File.ReadAllBytes(file);
        }
        catch (Exception)
        {
            return E_FAIL;
        }

        if (data.Length == 0)
        {
            return E_FAIL;
        }

        return this.Add(kind, data, start, stop, mediaStart);
    }

    private int Add(Kind kind, byte[] data, long start, long stop, long mediaStart)
    {
        State state = this.Data;

        lock (state)
        {
            state.Sources.Add(new Source { Kind = kind, Data = data, Start = start, Stop = stop, MediaStart = mediaStart });
        }

        return 0;
    }

    public int ClearMedias()
    {
        return this.Clear(Kind.Picture);
    }

    public int ClearAudios(uint group)
    {
        return this.Clear(Kind.Audio);
    }

    public int ClearEffects()
    {
        return this.Clear(Kind.Effect);
    }

    private int Clear(Kind kind)
    {
        State state = this.Data;

        lock (state)
        {
            state.Sources.RemoveAll(source => source.Kind == kind);
        }

        return 0;
    }

    /// <summary>
    /// Sets the length to the latest stop of the sources; those that run to uint.MaxValue only fill.
    /// </summary>
    public int GenerateTimeline(int groups)
    {
        State state = this.Data;

        lock (state)
        {
            state.Length = 0;

            foreach (Source source in state.Sources)
            {
                if (source.Stop != uint.MaxValue)
                {
                    state.Length = Math.Max(state.Length, source.Stop);
                }
            }
        }

        return 0;
    }

    public void SetEnableEffects(bool enable)
    {
        this.Data.EnableEffects = enable;
    }

    /// <summary>
    /// Renders the frame at the time into the timeline's own buffer: the last-added picture that covers
    /// the time (black where none does), then the effects that cover it, where their alpha is not 0.
    /// </summary>
    public byte* RenderBitmapAt(long time)
    {
        State state = this.Data;

        lock (state)
        {
            Source picture = state.Sources.FindLast(source => source.Kind == Kind.Picture && Covers(source, time));
            Draw(picture ?? s_black, time, state.Buffer, false);

            foreach (Source source in state.Sources)
            {
                if (state.EnableEffects && source.Kind == Kind.Effect && Covers(source, time))
                {
                    Draw(source, time, state.Buffer, true);
                }
            }
        }

        return state.Buffer;
    }

    private static bool Covers(Source source, long time)
    {
        return source.Start <= time && time < source.Stop;
    }

    /// <summary>
    /// The stand-in decoder: frame n of a source is a frame's worth of its bytes from n x FrameSize on, wrapping round.
    /// </summary>
    private static void Draw(Source source, long time, byte* buffer, bool overlay)
    {
        byte[] data = source.Data;
        long frame = (source.MediaStart + time - source.Start) / FrameTime;
        long offset = frame * FrameSize % data.Length;

        for (int i = 0; i < FrameSize; i += 4)
        {
            if (overlay && data[(offset + i + 3) % data.Length] == 0)
            {
                continue;
            }

            for (int b = 0; b < 4; b++)
            {
                buffer[i + b] = data[(offset + i + b) % data.Length];
            }
        }
    }
}
