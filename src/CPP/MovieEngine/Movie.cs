/*
 * Wraps native timeline and graph-helper objects, held as raw pointers, into a movie that can be
 * edited, played back and cancelled during export. Assigning the Videos, Musics or Graphics
 * collections copies the elements into private lists. Each assignment then clears and rebuilds
 * that part of m_pTimeline, regenerates the timeline, reconfigures m_pGraphHelper and recomputes
 * the cached duration. Play, Pause, Stop, Resume and GoTo drive m_pGraphHelper, record the state
 * in m_playbackState and raise PlaybackStateChanged. UpdateSample receives each rendered sample,
 * forwards the frame, and reports progress only while that state is Playing. Dispose releases the
 * native objects.
 */
using System;
using System.Windows;
using System.Runtime.InteropServices;
using System.Drawing;
using System.IO;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using Calvirel.BrabeLor;
using Calvirel.BrabeLor.Common;
using Calvirel.BrabeLor.Utils;
using Calvirel.BrabeLor.Models;

namespace Calvirel.BrabeLor.MovieEngine
{
    /// <summary>
    /// Movie
    /// </summary>
    public partial class Movie : ISampleCallback, IPlayback, IDisposable
    {
        #region Events

        /// <summary>Fires when the playback state of this movie has changed.</summary>
        public virtual event PlaybackStateChangedEventHandler PlaybackStateChanged;

        /// <summary>Fires when the playback state progress of the playback.</summary>
        public virtual event PlaybackProgressEventHandler PlaybackProgressChanged;

        /// <summary>
        /// Copies the delegate into a local before the null check, so a handler removed on another
        /// thread between the check and the call cannot cause a null invocation. UpdateSample calls
        /// it only while the movie is playing.
        /// </summary>
        protected virtual void raise_PlaybackProgressChanged(object sender, PlaybackProgressEventArgs args)
        {
            PlaybackProgressEventHandler handler = PlaybackProgressChanged;

            if (handler != null)
            {
                handler(sender, args);
            }
        }

        /// <summary>Fires on exporting progress updated.</summary>
        public event ExportProgressEventHandler ExportProgressChanged;

        /// <summary>
        /// Uses the same local-copy pattern, but the export handler receives only the event args
        /// and no sender.
        /// </summary>
        protected void raise_ExportProgressChanged(ExportProgressEventArgs args)
        {
            ExportProgressEventHandler handler = ExportProgressChanged;

            if (handler != null)
            {
                handler(args);
            }
        }

        #endregion

        #region DataMembers

        //the timeline object for playback
        unsafe private CTimeline* m_pTimeline;

        //the timeline object for preview.
        unsafe private CTimeline* m_pTimelinePreview;

        //the timeline object for export
        unsafe private CTimeline* m_pTimelineExport;

        /// <summary>
        /// Play, Pause, Stop, Resume, GoTo and StopWithWait do nothing while m_pGraphHelper is
        /// null. CancelExport treats a null m_pGraphHelperExport as nothing to cancel.
        /// </summary>
        unsafe private CGraphHelper* m_pGraphHelper;
        unsafe private CGraphHelper* m_pGraphHelperExport;

        //the list stores the video elements in this movie.
        private List<IMovieElement> m_videos;

        //the list stores the audio elements in this movie.
        private List<IMovieElement> m_musics;

        //the list stores the grahpical elements in this movie.
        private List<IMovieElement> m_graphics;

        //the native sample buffer cb. used for preview
        unsafe private CSampleGrabberCB.CFeedback* m_pFeedback;

        #endregion

        #region AppData

        /// <summary>
        /// Passed into every PlaybackProgressEventArgs that UpdateSample raises, so listeners can
        /// tell which movie is reporting.
        /// </summary>
        private string m_name;

        /// <summary>
        /// The name of this movie.
        /// </summary>
        public virtual string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        private string m_movieName;

        private string m_directorName;

        /// <summary>
        /// Cached length returned by Duration. It is recomputed by UpdateDuration at the end of
        /// each collection setter, and is zero until one of them runs.
        /// </summary>
        private TimeSpan m_duration;

        /// <summary>
        /// Path that CancelExport deletes after it stops a running export.
        /// </summary>
        private string m_exportFile;

        /// <summary>
        /// Cleared by CancelExport only after the export graph has stopped successfully.
        /// </summary>
        private bool m_isExporting;

        /// <summary>
        /// The members start at 1, so default(ExportFileOption), which is 0, matches neither of
        /// them.
        /// </summary>
        public enum ExportFileOption
        {
            NormalSize = 1,
            SmallSize = 2
        }

        #endregion

        #region Tunnels

        delegate void GraphEventHandler();

        #endregion

        /// <summary>
        /// Releases the export objects first, then the playback graph helper, the timeline and the
        /// sample feedback. Each pointer is set to null after release, so a repeated call skips
        /// objects that are already freed instead of releasing them twice.
        /// </summary>
        unsafe private void ReleaseWinSDK()
        {
            this.ReleaseExport();

            if (null != m_pGraphHelper)
            {
                this.m_pGraphHelper->Release();
                this.m_pGraphHelper = null;
            }

            if (null != m_pTimeline)
            {
                this.m_pTimeline->Release();
                this.m_pTimeline = null;
            }

            if (null != m_pFeedback)
            {
                // Free the feedback's resource, we are sure it was not referenced by any other objects.
                CSampleGrabberCB.CFeedback.Release(m_pFeedback);
                m_pFeedback = null;
            }
        }

        #region Playback State

        /// <summary>
        /// Written by every method that changes playback state. UpdateSample reads it to decide
        /// whether to raise progress events.
        /// </summary>
        private PlaybackState m_playbackState;

        /// <summary>
        /// If the current position is at or past the end, it seeks to zero before running, so Play
        /// restarts a finished movie. For example, with duration 10s and position 10s it calls
        /// GoTo(TimeSpan.Zero) first.
        /// </summary>
        public virtual unsafe void Play()
        {
            System.Diagnostics.Debug.WriteLine("Movie, Play");
            Trace.Information("Movie, play.");

            if (this.m_pGraphHelper != null)
            {
                TimeSpan duration = this.Duration;
                TimeSpan position = this.CurrentPosition;

                //replay when reach the end.
                if (position >= duration)
                {
                    this.GoTo(TimeSpan.Zero);
                }

                int hr = this.m_pGraphHelper->Run();

                // A negative result is a failed HRESULT. The method returns without changing
                // m_playbackState or raising an event, so listeners keep seeing the previous
                // state.
                if (hr < 0)
                {
                    return;
                }

                m_playbackState = PlaybackState.Playing;
                this.raise_PlaybackStateChanged(this, PlaybackState.Playing);
            }
        }

        /// <summary>
        /// Pause does not check the result of the native call; it always records Paused and raises
        /// the event.
        /// </summary>
        public virtual unsafe void Pause()
        {
            if (this.m_pGraphHelper != null)
            {
                Trace.Information("Movie, pause.");

                this.m_pGraphHelper->Pause();
                m_playbackState = PlaybackState.Paused;
                this.raise_PlaybackStateChanged(this, PlaybackState.Paused);
            }
        }

        /// <summary>
        /// Stop the playback.
        /// </summary>
        public virtual unsafe void Stop()
        {
            Trace.Information("Movie, stop");

            if (this.m_pGraphHelper != null)
            {
                this.m_pGraphHelper->Stop();
                m_playbackState = PlaybackState.Stopped;
                this.raise_PlaybackStateChanged(this, PlaybackState.Stopped);
            }
        }

        /// <summary>
        /// Unlike Play, Resume does not rewind at the end and ignores the result of Run. It records
        /// Playing even if the native call fails.
        /// </summary>
        public virtual unsafe void Resume()
        {
            Trace.Information("Movie, resume");

            if (this.m_pGraphHelper != null)
            {
                this.m_pGraphHelper->Run();
                m_playbackState = PlaybackState.Playing;
                this.raise_PlaybackStateChanged(this, PlaybackState.Playing);
            }
        }

        /// <summary>
        /// Passes TimeSpan ticks (100-nanosecond units) to GoToTime. When Duration is zero, it
        /// always seeks to 0 whatever position was asked for. It neither changes m_playbackState
        /// nor raises an event.
        /// </summary>
        public virtual unsafe void GoTo(TimeSpan position)
        {
            Trace.Information("Movie, goto {0}", position);

            if (this.m_pGraphHelper != null)
            {
                if (this.Duration != TimeSpan.Zero)
                {
                    this.m_pGraphHelper->GoToTime(position.Ticks);
                }
                else
                {
                    this.m_pGraphHelper->GoToTime(0);
                }
            }
        }

        /// <summary>
        /// Stop with wait.
        /// </summary>
        public unsafe void StopWithWait()
        {
            // Records the same Stopped state and raises the same event as Stop, but goes through
            // the helper's StopWithWait call.
            Trace.Information("Movie, stop with wait.");

            if (this.m_pGraphHelper != null)
            {
                this.m_pGraphHelper->StopWithWait();
                m_playbackState = PlaybackState.Stopped;
                this.raise_PlaybackStateChanged(this, PlaybackState.Stopped);
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool CancelExport()
        {
            if (this.m_pGraphHelperExport == null)
            {
                return true;
            }

            //canceled only when it's doing exporting.
            _FilterState state = this.m_pGraphHelperExport->GetState();

            if (state == _FilterState.State_Running)
            {
                int hr = this.m_pGraphHelperExport->Stop();

                if (hr < 0)
                {
                    Trace.Warning("Movie: Error when stop the export. hr: {0:X}. ", hr);
                    return false;
                }

                this.m_isExporting = false;

                if (!string.IsNullOrEmpty(m_exportFile))
                {
                    // A failure to delete the partial file is logged and swallowed, so a cancel
                    // whose graph stopped still returns true.
                    try
                    {
                        File.Delete(m_exportFile);
                    }
                    catch(Exception ex)
                    {
                        Trace.Error("Movie: Error when deleting the export file when canceled. ", ex);
                    }
                }
            }

            return true;
        }

        #endregion

        /// <summary>
        /// Audio list
        /// </summary>
        public unsafe ObservableCollection<IMovieElement> Musics
        {
            // A null value is ignored, and assigning an empty list when no music is held skips the
            // rebuild. The elements are copied into m_musics, so later edits to the
            // ObservableCollection take effect only when it is assigned again.
            set
            {
                if (value == null) { return; }

                //----------------------
                if (value.Count == 0 && m_musics.Count == 0) { return; }

                //----------------------
                this.m_musics.Clear();

                foreach (IMovieElement element in value)
                {
                    this.m_musics.Add(element);
                }
            
                //----------------------
                int hr = 0;

                try
                {
                    //clear musics
                    hr = this.m_pTimeline->ClearAudios(1u);

                    // Three cases follow. With music, it builds the audio and adds a black image
                    // from 0 when there is no video. With only video, it just regenerates. With
                    // neither, it adds the black image and regenerates with argument 1 instead of
                    // 0.
                    if (hr < 0)
                    {
                        Trace.Warning("Movie: Error when clear musics. {0:x}", hr);
                    }

                    //construct musics
                    if (this.m_musics.Count > 0)
                    {
                        this.ConstructMusics(this.m_pTimeline, m_musics);

                        //add black screen as a place holder if no video/image.
                        if (m_videos.Count == 0)
                        {
                            hr = this.m_pTimeline->AddImageSource(0xFF000000, 0, uint.MaxValue);
                        }

                        hr = this.m_pTimeline->GenerateTimeline(0);
                    }
                    else if (m_videos.Count > 0)
                    {
                        hr = this.m_pTimeline->GenerateTimeline(0);
                    }
                    else
                    {
                        //add black screen if no video & audio & image
                        if (m_videos.Count == 0)
                        {
                            hr = this.m_pTimeline->AddImageSource(0xFF000000, 0, uint.MaxValue);
                        }

                        hr = this.m_pTimeline->GenerateTimeline(1);
                    }

                    //config the preview
                    this.ConfigureGraphHelper(this.m_pTimeline, this.m_pGraphHelper);
                }
                catch (Exception ex)
                {
                    // Exceptions are logged, not rethrown. The duration below is still computed
                    // from the lists, so m_musics and Duration reflect the new value even when the
                    // timeline build failed.
                    Trace.Error("Movie: Error when set movie audios. ", ex);
                }

                //update movie's length
                this.m_duration = this.UpdateDuration();
            }
        }

        public unsafe ObservableCollection<IMovieElement> Videos
        {
            set
            {
                // Follows the same pattern as Musics, but clears the media with ClearMedias, whose
                // result is not checked, before rebuilding.
                System.Diagnostics.Debug.WriteLine("Movie: videos is set");

                if (value == null) { return; }

                //----------------------
                if (value.Count == 0 && m_videos.Count == 0) { return; }

                //----------------------
                this.m_videos.Clear();

                foreach (IMovieElement element in value)
                {
                    this.m_videos.Add(element);
                }

                //----------------------
                int hr = 0;

                try
                {
                    //clear videos.
                    hr = this.m_pTimeline->ClearMedias();

                    // Stays zero in both branches that have no videos, so the black image added
                    // there starts at the beginning of the timeline.
                    TimeSpan stopTime = TimeSpan.Zero;

                    //construct videos
                    if (this.m_videos.Count > 0)
                    {
                        this.ConstructVideos(this.m_pTimeline, m_videos);

                        //add black clip to filled the timeline.
                        stopTime = this.m_videos[m_videos.Count - 1].ReferenceStopTime;
                        // Appends black from the last video's ReferenceStopTime onward; for
                        // example, a last clip ending at 30s gives a black source starting at 30s
                        // in ticks. This treats list order as time order, as UpdateDuration also
                        // does.
                        hr = this.m_pTimeline->AddImageSource(0xFF000000, stopTime.Ticks, uint.MaxValue);

                        hr = this.m_pTimeline->GenerateTimeline(0);
                    }
                    //when no videos, only audios.
                    else if (this.m_musics.Count > 0)
                    {
                        //add black screen to fill the timeline
                        hr = this.m_pTimeline->AddImageSource(0xFF000000, stopTime.Ticks, uint.MaxValue);
                        hr = this.m_pTimeline->GenerateTimeline(0);
                    }
                    else
                    {
                        hr = this.m_pTimeline->AddImageSource(0xFF000000, stopTime.Ticks, uint.MaxValue);
                        hr = this.m_pTimeline->GenerateTimeline(1);
                    }

                    //config the preview
                    this.ConfigureGraphHelper(this.m_pTimeline, this.m_pGraphHelper);
                }
                catch (Exception ex)
                {
                    Trace.Error("Movie: Error when set movie clips. ", ex);
                }

                //update movie's length
                this.m_duration = this.UpdateDuration();
            }
        }

        public unsafe ObservableCollection<IMovieElement> Graphics
        {
            set
            {
                // Follows the same pattern as the other setters, but removes effects with
                // ClearEffects. It adds the black image from 0 whenever no video is held, and
                // always regenerates with argument 0, even when no graphics remain.
                System.Diagnostics.Debug.WriteLine("Movie: graphics is set");

                if (value == null) { return; }

                //----------------------
                if (value.Count == 0 && m_graphics.Count == 0) { return; }

                //----------------------
                this.m_graphics.Clear();

                foreach (IMovieElement element in value)
                {
                    this.m_graphics.Add(element);
                }

                //----------------------
                int hr = 0;

                try
                {
                    //clear effects.
                    hr = this.m_pTimeline->ClearEffects();

                    if (hr < 0)
                    {
                        Trace.Warning("Movie: Error when clear effects. {0:x}", hr);
                    }

                    if (this.m_videos.Count == 0)
                    {
                        hr = this.m_pTimeline->AddImageSource(0xFF000000, 0, uint.MaxValue);
                    }

                    //construct graphics
                    if (this.m_graphics.Count > 0)
                    {
                        this.AddGraphics(this.m_pTimeline, m_graphics);
                    }

                    hr = this.m_pTimeline->GenerateTimeline(0);

                    //config preview
                    this.ConfigureGraphHelper(this.m_pTimeline, this.m_pGraphHelper);
                }
                catch (Exception ex)
                {
                    Trace.Error("Movie: Error when set movie graphics. ", ex);
                }

                //update movie's length
                this.m_duration = this.UpdateDuration();
            }
        }

        //--------------------- preview help routine -------------------------
        public unsafe IntPtr GetSampleAt(TimeSpan position)
        {
            // Converts the native pointer returned by RenderBitmapAt for the given tick position
            // into an IntPtr. It does not check whether m_pTimeline is null.
            return (IntPtr)this.m_pTimeline->RenderBitmapAt(position.Ticks);
        }

        /// <summary>
        /// the duration of the whole movie.
        /// </summary>
        public virtual TimeSpan Duration
        {
            get
            {
                // Returns the cached value from the last setter rather than querying the timeline.
                return this.m_duration;
            }
        }

        #region ISampleCallback Members

        /// <summary>Fires when the vedio data is updated.</summary>
        public virtual event VideoStreamUpdatedHandler VideoStreamUpdated;

        protected virtual void raise_VideoStreamUpdated(VideoStreamUpdatedEventArgs args)
        {
            // Uses the same local-copy pattern as the other raise methods, so it is safe against a
            // handler being removed concurrently.
            VideoStreamUpdatedHandler handler = this.VideoStreamUpdated;

            if (handler != null)
            {
                handler(args);
            }
        }

        /// <summary>
        /// invoked when playing sample and exporting file.
        /// </summary>
        /// <param name="time">The in-second time of the sample.</param>
        /// <param name="buffer">The sample buffer.</param>
        /// <param name="bufferSize">Bufffer length</param>
        /// <param name="width">The width of the sample</param>
        /// <param name="height">The height of the sample</param>
        public virtual void UpdateSample(double time, IntPtr buffer, long bufferSize, int width, int height)
        {
            // Every sample is forwarded, whatever the playback state. Progress is raised only
            // while Playing, with the time converted from seconds; for example, time 2.5 becomes a
            // position of 00:00:02.5, sent with m_name and the cached Duration.
            this.raise_VideoStreamUpdated(new VideoStreamUpdatedEventArgs(buffer, bufferSize, width, height));

            if (m_playbackState == PlaybackState.Playing)
            {
                TimeSpan position = TimeSpan.FromSeconds(time);
                TimeSpan duration = this.Duration;
                raise_PlaybackProgressChanged(this, new PlaybackProgressEventArgs(m_name, position, duration));
            }
        }

        #endregion

        /// <summary>Enables or disables the graphic effects on the timeline.</summary>
        public unsafe bool IsGraphicEnabled
        {
            // The property is write-only. It toggles effects and regenerates the timeline at once,
            // but unlike the collection setters it does not call ConfigureGraphHelper or
            // UpdateDuration.
            set
            {
                this.m_pTimeline->SetEnableEffects(value);
                this.m_pTimeline->GenerateTimeline(0);
            }
        }


        /// <summary>
        /// For each element in turn, it skips those with LibraryType NONE. A missing file is
        /// replaced by black over that element's reference start and stop range, so later elements
        /// keep their timing. ISplitableMovieElement goes to AddAsClip, ILiteralMovieElement goes
        /// to AddAsTitle, and any other type is passed over without a message.
        /// </summary>
        unsafe private void ConstructVideos(CTimeline* pTimeline, List<IMovieElement> videos)
        {
            if (videos == null) { return; }

            int hr = 0;

            foreach (IMovieElement video in videos)
            {
                //skip blank element.
                if (video.LibraryType == LibraryName.NONE) { continue; }

                //make sure the original file is exsit
                if (!File.Exists(video.FullPath))
                {
                    Trace.Warning("Movie: Add videos, unable to locate the file {0}. The file won't be added.", video.FullPath);
                    hr = pTimeline->AddImageSource(0xFF000000, video.ReferenceStartTime.Ticks, video.ReferenceStopTime.Ticks);
                    continue;
                }

                // A negative HRESULT is turned into an ApplicationException that the catch below
                // logs. The loop then moves on, so one failing element does not stop the rest from
                // being added.
                try
                {
                    if (video is ISplitableMovieElement)
                    {
                        hr = AddAsClip(pTimeline, videos, (ISplitableMovieElement)video);

                        if (hr < 0)
                        {
                            Trace.Error("Movie: Error when add clip {0}, error {1}", video.FullPath, hr);
                            throw new ApplicationException(string.Format("Error when add clip {0}, error {1}", video.FullPath, hr));
                        }

                        continue;
                    }

                    if (video is ILiteralMovieElement)
                    {
                        hr = AddAsTitle(pTimeline, videos, (ILiteralMovieElement)video);

                        if (hr < 0)
                        {
                            Trace.Error("Movie: Error when add title {0}, error {1}", video.FullPath, hr);
                            throw new ApplicationException(string.Format("Error when add clip {0}, error {1}", video.FullPath, hr));
                        }

                        continue;
                    }
                }
                catch (Exception ex)
                {
                    Trace.Error("Movie: Error when construct vidoes {0}", ex);
                    continue;
                }
            }
        }

        [return: MarshalAs(UnmanagedType.U1)]
        private bool IsCapturedFileExist(string originalFile, string capturedFile)
        {
            if (String.IsNullOrEmpty(capturedFile))
            {
                return false;
            }

            if (string.Compare(originalFile, capturedFile) == 0)
            {
                return false;
            }

            if (!File.Exists(capturedFile))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes the ReferenceStopTime of the last element in each of the three lists and returns
        /// the largest. For example, videos ending at 40s, music at 55s and graphics at 30s give
        /// 55s. With all lists empty the result is zero.
        /// </summary>
        private TimeSpan UpdateDuration()
        {
            int nCount;
            TimeSpan maxDuration = TimeSpan.Zero;
            TimeSpan duration = TimeSpan.Zero;

            //-------
            nCount = m_videos.Count;

            if (nCount > 0)
            {
                maxDuration = m_videos[nCount - 1].ReferenceStopTime;
            }

            //-------
            nCount = m_musics.Count;

            if (nCount > 0)
            {
                duration = m_musics[nCount - 1].ReferenceStopTime;

                if (duration > maxDuration)
                {
                    maxDuration = duration;
                }
            }

            //-------
            nCount = m_graphics.Count;

            if (nCount > 0)
            {
                duration = m_graphics[nCount - 1].ReferenceStopTime;

                if (duration > maxDuration)
                {
                    maxDuration = duration;
                }
            }

            return maxDuration;
        }


        #region Dispose
        /// <summary>
        /// Releases the unmanaged resources and disposes of the managed resources used.
        /// </summary>
        /// <param name="disposeManagedResources">true to indicate managed resources
        /// should be disposed; otherwise, false.</param>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposeManagedResources)
        {
            // Native objects are released only when disposeManagedResources is true; the false
            // path does nothing.
            if (disposeManagedResources)
            {
                ReleaseWinSDK();
            }
        }

        /// <summary>
        /// Releases unmanaged and managed resources.
        /// </summary>
        public void Dispose()
        {
            // Passes true so the native objects are released, then tells the garbage collector
            // that this object needs no finalization.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
