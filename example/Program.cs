/*
 * Builds a short movie from temporary files (three back-to-back pictures, a music track and a
 * graphic), prints its duration and the first pixel at several times, then plays it to the end and
 * exports it. Play and Export return at once, so the main thread waits on reset events that the
 * Stopped state and the 100 percent export event set.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Calvirel.BrabeLor.Common;
using Calvirel.BrabeLor.Models;
using Calvirel.BrabeLor.MovieEngine;

// Small media files: the stand-in decoder's picture of a file is its bytes, so 4 bytes (B, G, R, A) are a solid colour.
string folder = Directory.CreateTempSubdirectory("movie").FullName;
// Writes the bytes as a new file in the temporary folder and returns its path, so every element
// points at an existing file.
string Media(string name, params byte[] bytes)
{
    string path = Path.Combine(folder, name);
    File.WriteAllBytes(path, bytes);
    return path;
}
TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);

Movie movie = new Movie { Name = "Holiday" };
movie.Videos = new ObservableCollection<IMovieElement>
{
    new ClipElement { LibraryType = LibraryName.VIDEO, FullPath = Media("red.avi", 0, 0, 255, 255), ReferenceStopTime = Ms(400) },
    new ClipElement { LibraryType = LibraryName.VIDEO, FullPath = Media("green.avi", 0, 255, 0, 255), ReferenceStartTime = Ms(400), ReferenceStopTime = Ms(800) },
    new TitleElement { LibraryType = LibraryName.VIDEO, FullPath = Media("title.png", 255, 255, 255, 255), ReferenceStartTime = Ms(800), ReferenceStopTime = Ms(1200) },
};
movie.Musics = new ObservableCollection<IMovieElement>
{
    new MovieElement { LibraryType = LibraryName.MUSIC, FullPath = Media("song.mp3", 1, 2, 3), ReferenceStopTime = Ms(1200) },
};
movie.Graphics = new ObservableCollection<IMovieElement>
{
    new MovieElement { LibraryType = LibraryName.GRAPHIC, FullPath = Media("star.png", 0, 255, 255, 255), ReferenceStartTime = Ms(200), ReferenceStopTime = Ms(600) },
};
Console.WriteLine($"Duration: {movie.Duration}");

// 1300 ms lies past every element's stop time. ReadInt32 reads the pixel's B, G, R, A bytes, which
// print as AARRGGBB on a little-endian machine.
foreach (int ms in new[] { 100, 300, 500, 700, 900, 1300 })
{
    Console.WriteLine($"Pixel at {ms} ms: {Marshal.ReadInt32(movie.GetSampleAt(Ms(ms))):X8}");
}

// Play to the end.
int progress = 0;
string frameSize = "";
ManualResetEventSlim stopped = new ManualResetEventSlim();
movie.PlaybackStateChanged += (sender, state) =>
{
    Console.WriteLine($"State: {state}");
    if (state == PlaybackState.Stopped) { stopped.Set(); }
};
movie.PlaybackProgressChanged += (sender, e) => progress++;
// The frame buffer is valid only while the event runs, so just its sizes are kept.
movie.VideoStreamUpdated += e => frameSize = $"{e.Width} x {e.Height}, {e.BufferSize} bytes";
movie.Play();
// The wait gives up after ten seconds, and the program goes on either way.
stopped.Wait(TimeSpan.FromSeconds(10));
Console.WriteLine($"Progress events: {progress}; frame: {frameSize}");

// Export to a file of raw frames.
string file = Path.Combine(folder, "holiday.avi");
// Stays -1 if no export event arrives.
int percent = -1;
ManualResetEventSlim exported = new ManualResetEventSlim();
movie.ExportProgressChanged += e => { percent = e.Percent; if (e.Percent == 100) { exported.Set(); } };
movie.Export(file, Movie.ExportFileOption.NormalSize);
exported.Wait(TimeSpan.FromSeconds(10));
Console.WriteLine($"Exported: {percent}%, {new FileInfo(file).Length} bytes");

movie.Dispose();
Directory.Delete(folder, true);
