using System;

namespace Calvirel.BrabeLor.Common
{
    /// <summary>
    /// The playback state of a movie.
    /// </summary>
    public enum PlaybackState
    {
        /// <summary>
        /// Stopped is 0, the enum's default value.
        /// </summary>
        Stopped,
        Paused,
        Playing
    }

    /// <summary>
    /// Movie passes itself as the sender.
    /// </summary>
    public delegate void PlaybackStateChangedEventHandler(object sender, PlaybackState state);

    public delegate void PlaybackProgressEventHandler(object sender, PlaybackProgressEventArgs e);

    /// <summary>
    /// Unlike the two handlers above, this one and the next carry no sender.
    /// </summary>
    public delegate void VideoStreamUpdatedHandler(VideoStreamUpdatedEventArgs e);

    public delegate void ExportProgressEventHandler(ExportProgressEventArgs e);

    /// <summary>
    /// The position of a playback in its duration.
    /// </summary>
    public class PlaybackProgressEventArgs : EventArgs
    {
        /// <summary>
        /// The setters are private, so one handler cannot change what the next handler sees.
        /// </summary>
        public PlaybackProgressEventArgs(string name, TimeSpan position, TimeSpan duration)
        {
            this.Name = name;
            this.Position = position;
            this.Duration = duration;
        }

        public string Name { get; private set; }

        public TimeSpan Position { get; private set; }

        public TimeSpan Duration { get; private set; }
    }

    /// <summary>
    /// A frame of the video stream: 32-bit pixels, valid only while the event runs.
    /// </summary>
    public class VideoStreamUpdatedEventArgs : EventArgs
    {
        public VideoStreamUpdatedEventArgs(IntPtr buffer, long bufferSize, int width, int height)
        {
            this.Buffer = buffer;
            this.BufferSize = bufferSize;
            this.Width = width;
            this.Height = height;
        }

        public IntPtr Buffer { get; private set; }

        public long BufferSize { get; private set; }

        public int Width { get; private set; }

        public int Height { get; private set; }
    }

    /// <summary>
    /// The percent (0 to 100) of a movie written by its export.
    /// </summary>
    public class ExportProgressEventArgs : EventArgs
    {
        public ExportProgressEventArgs(int percent)
        {
            this.Percent = percent;
        }

        /// <summary>
        /// While the graph runs, the movie reports at most 99; it reports 100 only once, after the
        /// export graph has stopped.
        /// </summary>
        public int Percent { get; private set; }
    }

    /// <summary>
    /// Receives the samples of a graph.
    /// </summary>
    public interface ISampleCallback
    {
        event VideoStreamUpdatedHandler VideoStreamUpdated;

        /// <summary>
        /// The buffer belongs to the graph, so it must not be kept after the call returns.
        /// </summary>
        void UpdateSample(double time, IntPtr buffer, long bufferSize, int width, int height);
    }

    /// <summary>
    /// Something that plays, pauses and stops.
    /// </summary>
    public interface IPlayback
    {
        event PlaybackStateChangedEventHandler PlaybackStateChanged;

        event PlaybackProgressEventHandler PlaybackProgressChanged;

        string Name { get; set; }

        TimeSpan Duration { get; }

        TimeSpan CurrentPosition { get; }

        void Play();

        void Pause();

        void Stop();

        void Resume();

        void GoTo(TimeSpan position);
    }
}
