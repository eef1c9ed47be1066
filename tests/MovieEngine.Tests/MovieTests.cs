/*
 * Checks the movie engine end to end over generated media files in a temporary folder that Dispose
 * removes. Each media file holds whole 160 x 120 frames of one colour, so the first pixel of a
 * preview read through GetSampleAt names the frame the timeline chose. The facts cover composition
 * and duration, skipped and missing files, split and captured clips, graphics, playback and its
 * controls, export, and cancelling an export. Playback and export run on worker threads, so the
 * tests wait on events with a five-second limit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Calvirel.BrabeLor.Common;
using Calvirel.BrabeLor.Models;
using Calvirel.BrabeLor.MovieEngine;
using Xunit;

public class MovieTests : IDisposable
{
    /// <summary>
    /// ARGB values: written little-endian they become a pixel's B, G, R, A bytes, and ReadInt32 in
    /// Pixel reads them back as the same value.
    /// </summary>
    const uint Red = 0xFFFF0000, Green = 0xFF00FF00, Blue = 0xFF0000FF, Yellow = 0xFFFFFF00, Black = 0xFF000000;
    const int FrameSize = 160 * 120 * 4;

    readonly string m_folder = Directory.CreateTempSubdirectory("movie-tests").FullName;

    public void Dispose() => Directory.Delete(m_folder, true);

    /// <summary>A media file of the given frames: each colour fills one whole frame.</summary>
    string Media(params uint[] frames)
    {
        string path = Path.Combine(m_folder, Guid.NewGuid() + ".avi");
        // Each colour is repeated FrameSize / 4 times, so colour n of the list is frame n of the
        // file; Media(Red, Green) is one red frame, then one green frame.
        File.WriteAllBytes(path, frames.SelectMany(colour => Enumerable.Repeat(colour, FrameSize / 4)).SelectMany(BitConverter.GetBytes).ToArray());
        return path;
    }

    static TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);

    static ClipElement Clip(string file, int start, int stop) =>
        new ClipElement { LibraryType = LibraryName.VIDEO, FullPath = file, ReferenceStartTime = Ms(start), ReferenceStopTime = Ms(stop) };

    static ObservableCollection<IMovieElement> List(params IMovieElement[] elements) => new ObservableCollection<IMovieElement>(elements);

    static uint Pixel(Movie movie, int ms, int index = 0) => (uint)Marshal.ReadInt32(movie.GetSampleAt(Ms(ms)), index * 4);

    [Fact]
    public void ComposeSetsDurationAndPreviewsClipTitleAndBlack()
    {
        using Movie movie = new Movie();
        TitleElement title = new TitleElement { LibraryType = LibraryName.VIDEO, FullPath = Media(Blue), ReferenceStartTime = Ms(400), ReferenceStopTime = Ms(800) };
        movie.Videos = List(Clip(Media(Red), 0, 400), title);
        movie.Musics = List(new MovieElement { LibraryType = LibraryName.MUSIC, FullPath = Media(Green), ReferenceStopTime = Ms(1000) });

        // The music's 1000 ms stop sets the duration although the pictures end at 800 ms, so at
        // 900 ms no picture covers and black shows.
        Assert.Equal(Ms(1000), movie.Duration);
        Assert.Equal(new[] { Red, Blue, Black }, new[] { 100, 500, 900 }.Select(ms => Pixel(movie, ms)));
    }

    [Fact]
    public void MissingFileLeavesBlackAndNoneIsSkipped()
    {
        using Movie movie = new Movie();
        ClipElement none = Clip(Media(Red), 400, 800);
        none.LibraryType = LibraryName.NONE;
        // A missing file and a NONE element both leave their span black, and neither one stops the
        // green clip after them.
        movie.Videos = List(Clip(Path.Combine(m_folder, "gone.avi"), 0, 400), none, Clip(Media(Green), 800, 1200));

        Assert.Equal(new[] { Black, Black, Green }, new[] { 200, 600, 1000 }.Select(ms => Pixel(movie, ms)));
    }

    [Fact]
    public void ClipPlaysFromMediaStartTimeOrItsCapturedFile()
    {
        using Movie movie = new Movie();
        ClipElement split = Clip(Media(Red, Green, Blue), 0, 400);
        split.MediaStartTime = Ms(40);
        ClipElement captured = Clip(Media(Red), 400, 800);
        captured.CapturedFile = Media(Yellow);
        ClipElement notCaptured = Clip(Media(Blue), 800, 1200);
        notCaptured.CapturedFile = Path.Combine(m_folder, "gone.avi");
        movie.Videos = List(split, captured, notCaptured);

        // Traced: at 0 ms the split clip reads frame (400,000 + 0) / 400,000 = 1, green, and at 40
        // ms it reads frame 2, blue. The captured copy shows yellow, and a missing captured path
        // falls back to the clip's own blue file.
        Assert.Equal(new[] { Green, Blue, Yellow, Blue }, new[] { 0, 40, 500, 900 }.Select(ms => Pixel(movie, ms)));
    }

    [Fact]
    public void GraphicCoversWhereOpaqueAndIsSwitchedOffAndOn()
    {
        using Movie movie = new Movie();
        movie.Videos = List(Clip(Media(Red), 0, 400));
        string graphic = Path.Combine(m_folder, "star.png");
        // Eight bytes: a yellow pixel, then one with alpha 0. As the bytes repeat, even pixels are
        // yellow and odd ones let the red clip through, so pixel 1 stays red.
        File.WriteAllBytes(graphic, BitConverter.GetBytes(Yellow).Concat(new byte[4]).ToArray());
        movie.Graphics = List(new MovieElement { LibraryType = LibraryName.GRAPHIC, FullPath = graphic, ReferenceStartTime = Ms(200), ReferenceStopTime = Ms(400) });

        Assert.Equal(new[] { Red, Yellow }, new[] { 100, 300 }.Select(ms => Pixel(movie, ms)));
        Assert.Equal(Red, Pixel(movie, 300, 1));
        movie.IsGraphicEnabled = false;
        Assert.Equal(Red, Pixel(movie, 300));
        movie.IsGraphicEnabled = true;
        Assert.Equal(Yellow, Pixel(movie, 300));
    }

    [Fact]
    public void PlaysToTheEndStopsByItselfAndReplaysFromTheBeginning()
    {
        using Movie movie = new Movie { Name = "Holiday" };
        movie.Videos = List(Clip(Media(Red), 0, 400));
        List<PlaybackState> states = new List<PlaybackState>();
        List<PlaybackProgressEventArgs> progress = new List<PlaybackProgressEventArgs>();
        List<VideoStreamUpdatedEventArgs> frames = new List<VideoStreamUpdatedEventArgs>();
        AutoResetEvent stopped = new AutoResetEvent(false);
        movie.PlaybackStateChanged += (sender, state) => { states.Add(state); if (state == PlaybackState.Stopped) stopped.Set(); };
        movie.PlaybackProgressChanged += (sender, e) => progress.Add(e);
        movie.VideoStreamUpdated += e => frames.Add(e);

        movie.Play();
        Assert.True(stopped.WaitOne(5000));
        // 400 ms at 40 ms a frame gives 10 frames, the last at 360 ms. After it the position steps
        // to 400 ms, which equals the duration.
        Assert.Equal(10, frames.Count);
        Assert.All(frames, e => Assert.Equal((160, 120, FrameSize), (e.Width, e.Height, e.BufferSize)));
        Assert.All(progress, e => Assert.Equal(("Holiday", Ms(400)), (e.Name, e.Duration)));
        Assert.Equal(Ms(360), progress.Last().Position);
        Assert.Equal(movie.Duration, movie.CurrentPosition);

        // A second Play after the stop at the end starts again from the beginning and gives 10
        // more frames.
        movie.Play();
        Assert.True(stopped.WaitOne(5000));
        Assert.Equal(20, frames.Count);
        Assert.Equal(new[] { PlaybackState.Playing, PlaybackState.Stopped, PlaybackState.Playing, PlaybackState.Stopped }, states);
    }

    [Fact]
    public void PauseGoToResumeStopAndDispose()
    {
        Movie movie = new Movie();
        movie.Videos = List(Clip(Media(Red), 0, 2000));
        List<PlaybackState> states = new List<PlaybackState>();
        int frames = 0;
        ManualResetEventSlim playing = new ManualResetEventSlim();
        movie.PlaybackStateChanged += (sender, state) => states.Add(state);
        movie.VideoStreamUpdated += e => { Interlocked.Increment(ref frames); playing.Set(); };

        movie.Play();
        Assert.True(playing.Wait(5000));
        movie.Pause();
        // The sleeps let the worker see the pause and leave before the position is read twice.
        Thread.Sleep(100);
        TimeSpan paused = movie.CurrentPosition;
        Thread.Sleep(100);
        Assert.Equal(paused, movie.CurrentPosition);

        // GoTo while paused sets the position exactly, and Resume then plays on from there.
        movie.GoTo(Ms(1000));
        Assert.Equal(Ms(1000), movie.CurrentPosition);
        movie.Resume();
        Thread.Sleep(100);
        Assert.True(movie.CurrentPosition > Ms(1000));
        movie.Stop();
        // Resume after Stop or StopWithWait raises Playing again, as the expected states show, and
        // after Dispose no further frame arrives.
        movie.Resume();
        movie.StopWithWait();
        movie.Resume();
        movie.Dispose();
        int count = frames;
        Thread.Sleep(100);

        Assert.Equal(count, frames);
        Assert.Equal(new[] { PlaybackState.Playing, PlaybackState.Paused, PlaybackState.Playing, PlaybackState.Stopped, PlaybackState.Playing, PlaybackState.Stopped, PlaybackState.Playing }, states);
    }

    [Theory]
    [InlineData(Movie.ExportFileOption.NormalSize, 10, Green)]
    [InlineData(Movie.ExportFileOption.SmallSize, 5, Red)]
    public void ExportWritesTheFramesUntil100(Movie.ExportFileOption option, int frames, uint secondFrame)
    {
        using Movie movie = new Movie();
        // The red and green frames alternate through the 400 ms clip. NormalSize writes all 10
        // frames, so the file's frame 1 is green; SmallSize steps two frames and writes the 5 even
        // ones, all red.
        movie.Videos = List(Clip(Media(Red, Green), 0, 400));
        string file = Path.Combine(m_folder, "movie.avi");
        List<int> percents = new List<int>();
        ManualResetEventSlim done = new ManualResetEventSlim();
        movie.ExportProgressChanged += e => { percents.Add(e.Percent); if (e.Percent == 100) done.Set(); };

        Assert.True(movie.Export(file, option));
        Assert.True(done.Wait(5000));
        // Percents never go down, and 100 comes exactly once.
        Assert.Equal(percents.OrderBy(percent => percent), percents);
        Assert.Single(percents, 100);
        Assert.Equal(frames * FrameSize, new FileInfo(file).Length);
        movie.Videos = List(Clip(file, 0, 400));
        // The exported file is replayed as a clip, and 40 ms reads its second frame.
        Assert.Equal(secondFrame, Pixel(movie, 40));
    }

    [Fact]
    public void CancelExportDeletesTheFileAndExportToAMissingFolderFails()
    {
        using Movie movie = new Movie();
        movie.Videos = List(Clip(Media(Red), 0, 400));
        string file = Path.Combine(m_folder, "movie.avi");
        bool? canceled = null;
        int events = 0;
        ManualResetEventSlim progress = new ManualResetEventSlim();
        // The first progress event cancels the export, and ??= keeps later events from cancelling
        // again.
        movie.ExportProgressChanged += e => { events++; canceled ??= movie.CancelExport(); progress.Set(); };

        // The file cannot be created in a missing folder, so Export returns false.
        Assert.False(movie.Export(Path.Combine(m_folder, "gone", "movie.avi"), Movie.ExportFileOption.NormalSize));
        Assert.True(movie.Export(file, Movie.ExportFileOption.NormalSize));
        Assert.True(progress.Wait(5000));
        Thread.Sleep(100);
        Assert.True(canceled);
        // After the cancel, no further percent and no 100 arrive, and the partly written file is
        // gone.
        Assert.Equal(1, events);
        Assert.False(File.Exists(file));
    }
}
