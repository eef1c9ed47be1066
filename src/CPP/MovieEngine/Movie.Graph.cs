/*
 * Builds the movie's timelines and graphs and carries their events back into the movie. The
 * constructor creates the playback timeline, its graph and the sample feedback, then links them.
 * Export builds a separate timeline and graph from the videos, a black filler, the musics and the
 * graphics, and runs that graph into a file. Each graph calls back through a function pointer to a
 * delegate held in a field: OnGraphEvent turns the end of playback into a Stopped state, and
 * OnExportEvent turns the export position into percents.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.Generic;

using Calvirel.BrabeLor.Common;
using Calvirel.BrabeLor.Utils;
using Calvirel.BrabeLor.Models;

namespace Calvirel.BrabeLor.MovieEngine
{
    /// <summary>
    /// Movie: the graphs and the timeline's construction.
    /// </summary>
    public partial class Movie
    {
        /// <summary>
        /// Creates an empty movie, ready to preview and play.
        /// </summary>
        public unsafe Movie()
        {
            this.m_videos = new List<IMovieElement>();
            this.m_musics = new List<IMovieElement>();
            this.m_graphics = new List<IMovieElement>();

            // Both delegates exist before ConfigureGraphHelper and Export take their function
            // pointers; a null field there would make GetFunctionPointerForDelegate throw.
            this.m_graphEventHandler = new GraphEventHandler(this.OnGraphEvent);
            this.m_exportEventHandler = new GraphEventHandler(this.OnExportEvent);

            this.m_pTimeline = CTimeline.Create();
            this.m_pGraphHelper = CGraphHelper.Create();
            // The feedback holds this movie as its ISampleCallback, and it must exist before
            // ConfigureGraphHelper hands it to the graph.
            this.m_pFeedback = CSampleGrabberCB.CFeedback.Create(this);

            this.ConfigureGraphHelper(this.m_pTimeline, this.m_pGraphHelper);
        }

        /// <summary>
        /// The current position of the playback.
        /// </summary>
        public virtual unsafe TimeSpan CurrentPosition
        {
            // GetCurrentTime gives 100-nanosecond ticks, the unit the TimeSpan constructor takes.
            get { return new TimeSpan(this.m_pGraphHelper->GetCurrentTime()); }
        }

        protected virtual void raise_PlaybackStateChanged(object sender, PlaybackState state)
        {
            // Copied into a local so that a handler removed on another thread between the check
            // and the call cannot leave a null delegate.
            PlaybackStateChangedEventHandler handler = PlaybackStateChanged;

            if (handler != null)
            {
                handler(sender, state);
            }
        }

        #region Tunnels

        //kept here, so that the graphs can call them through their function pointers.
        private GraphEventHandler m_graphEventHandler;
        private GraphEventHandler m_exportEventHandler;

        /// <summary>
        /// The playback graph's events: when it has stopped by itself at the end, the movie stops.
        /// </summary>
        private unsafe void OnGraphEvent()
        {
            // The graph also calls this after each frame while it runs. Only a stop seen while the
            // movie still counts as Playing is the end of the timeline, and the state is changed
            // before raising, so the event fires once.
            if (this.m_pGraphHelper->GetState() == _FilterState.State_Stopped && m_playbackState == PlaybackState.Playing)
            {
                m_playbackState = PlaybackState.Stopped;
                this.raise_PlaybackStateChanged(this, PlaybackState.Stopped);
            }
        }

        /// <summary>
        /// The export graph's events: the percent written, and 100 when it has stopped by itself at the end.
        /// </summary>
        private unsafe void OnExportEvent()
        {
            if (this.m_pGraphHelperExport->GetState() == _FilterState.State_Running)
            {
                // Example: with m_duration at 400 ms (4,000,000 ticks), a position of 400,000
                // ticks after the first frame gives 10. Max(1, …) keeps a zero duration from
                // dividing by zero, and the cap at 99 leaves 100 to the stopped branch.
                long percent = this.m_pGraphHelperExport->GetCurrentTime() * 100 / Math.Max(1, this.m_duration.Ticks);
                this.raise_ExportProgressChanged(new ExportProgressEventArgs((int)Math.Min(99, percent)));
            }
            else if (this.m_isExporting)
            {
                // Cleared before raising, so later calls after the stop do not raise 100 again.
                this.m_isExporting = false;
                this.raise_ExportProgressChanged(new ExportProgressEventArgs(100));
            }
        }

        #endregion

        /// <summary>
        /// Starts the export of the movie into the file and returns; ExportProgressChanged tells its percent, up to 100.
        /// </summary>
        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool Export(string file, ExportFileOption option)
        {
            // Releasing stops and joins any earlier export worker, then frees its graph and
            // timeline before new ones replace them.
            this.ReleaseExport();

            this.m_pTimelineExport = CTimeline.Create();
            this.m_pGraphHelperExport = CGraphHelper.Create();

            //the timeline as the setters build it: videos, the black filler, musics and graphics.
            TimeSpan stop = TimeSpan.Zero;

            if (this.m_videos.Count > 0)
            {
                this.ConstructVideos(this.m_pTimelineExport, m_videos);
                stop = this.m_videos[m_videos.Count - 1].ReferenceStopTime;
            }

            // RenderBitmapAt uses the last-added picture that covers a time, so this filler, added
            // after the videos, shows only from stop on. Its uint.MaxValue stop keeps
            // GenerateTimeline from counting it in the length.
            int hr = this.m_pTimelineExport->AddImageSource(0xFF000000, stop.Ticks, uint.MaxValue);
            this.ConstructMusics(this.m_pTimelineExport, m_musics);
            this.AddGraphics(this.m_pTimelineExport, m_graphics);
            // Called after every source is added, because the length is the latest stop among
            // them; pictures to 1200 ms and music to 1200 ms give 1200 ms.
            hr = this.m_pTimelineExport->GenerateTimeline(0);

            IntPtr exportEvent = Marshal.GetFunctionPointerForDelegate(m_exportEventHandler);
            hr = this.m_pGraphHelperExport->RenderToFile(this.m_pTimelineExport, m_pFeedback, file, (int)option, exportEvent);

            // A file that cannot be created, such as one in a missing folder, fails here before
            // any export state is set.
            if (hr < 0)
            {
                Trace.Warning("Movie: Error when export to {0}. hr: {1:X}", file, hr);
                return false;
            }

            this.m_exportFile = file;
            // Set before Run: the worker may reach the end and call OnExportEvent before Run
            // returns, and without the flag the 100 event would not be raised.
            this.m_isExporting = true;

            hr = this.m_pGraphHelperExport->Run();

            if (hr < 0)
            {
                Trace.Warning("Movie: Error when run the export. hr: {0:X}", hr);
                this.m_isExporting = false;
                return false;
            }

            return true;
        }

        unsafe private void ReleaseExport()
        {
            // The graph is released before the timeline, because the graph's worker renders from
            // the timeline until the release stops it; either may be absent, so each is checked.
            if (null != m_pGraphHelperExport)
            {
                this.m_pGraphHelperExport->Release();
                this.m_pGraphHelperExport = null;
            }

            if (null != m_pTimelineExport)
            {
                this.m_pTimelineExport->Release();
                this.m_pTimelineExport = null;
            }
        }

        unsafe private void ConfigureGraphHelper(CTimeline* pTimeline, CGraphHelper* pGraphHelper)
        {
            int hr = pGraphHelper->RenderTimeline(pTimeline, m_pFeedback, Marshal.GetFunctionPointerForDelegate(m_graphEventHandler));

            if (hr < 0)
            {
                Trace.Warning("Movie: Error when configure the graph. hr: {0:X}", hr);
            }
        }

        unsafe private int AddAsClip(CTimeline* pTimeline, List<IMovieElement> videos, ISplitableMovieElement clip)
        {
            // The captured copy replaces the original only when IsCapturedFileExist accepts the
            // two paths; MediaStartTime shifts which media frame plays at the clip's start.
            string file = this.IsCapturedFileExist(clip.FullPath, clip.CapturedFile) ? clip.CapturedFile : clip.FullPath;

            return pTimeline->AddMediaSource(file, clip.ReferenceStartTime.Ticks, clip.ReferenceStopTime.Ticks, clip.MediaStartTime.Ticks);
        }

        unsafe private int AddAsTitle(CTimeline* pTimeline, List<IMovieElement> videos, ILiteralMovieElement title)
        {
            return pTimeline->AddMediaSource(title.FullPath, title.ReferenceStartTime.Ticks, title.ReferenceStopTime.Ticks, 0);
        }

        unsafe private void ConstructMusics(CTimeline* pTimeline, List<IMovieElement> musics)
        {
            foreach (IMovieElement music in musics)
            {
                // Blank or missing elements are left out, and a source the timeline refuses is
                // logged while the loop goes on.
                if (this.IsElementFileExist(music))
                {
                    int hr = pTimeline->AddAudioSource(music.FullPath, music.ReferenceStartTime.Ticks, music.ReferenceStopTime.Ticks);

                    if (hr < 0)
                    {
                        Trace.Warning("Movie: Error when add music {0}. hr: {1:X}", music.FullPath, hr);
                    }
                }
            }
        }

        unsafe private void AddGraphics(CTimeline* pTimeline, List<IMovieElement> graphics)
        {
            foreach (IMovieElement graphic in graphics)
            {
                if (this.IsElementFileExist(graphic))
                {
                    int hr = pTimeline->AddEffect(graphic.FullPath, graphic.ReferenceStartTime.Ticks, graphic.ReferenceStopTime.Ticks);

                    if (hr < 0)
                    {
                        Trace.Warning("Movie: Error when add graphic {0}. hr: {1:X}", graphic.FullPath, hr);
                    }
                }
            }
        }

        /// <summary>
        /// Whether the element is to be added: not a blank one, and its file is there (else logged).
        /// </summary>
        private bool IsElementFileExist(IMovieElement element)
        {
            if (element.LibraryType == LibraryName.NONE)
            {
                return false;
            }

            if (!File.Exists(element.FullPath))
            {
                Trace.Warning("Movie: Unable to locate the file {0}. The file won't be added.", element.FullPath);
                return false;
            }

            return true;
        }
    }
}
