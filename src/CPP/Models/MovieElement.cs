using System;

namespace Calvirel.BrabeLor.Models
{
    /// <summary>
    /// The media library an element comes from; NONE is a blank slot.
    /// </summary>
    public enum LibraryName
    {
        /// <summary>
        /// Elements of this type never reach the timeline: IsElementFileExist turns them away
        /// without a warning.
        /// </summary>
        NONE,
        VIDEO,
        MUSIC,
        GRAPHIC
    }

    /// <summary>
    /// An element placed on the movie's timeline.
    /// </summary>
    public interface IMovieElement
    {
        LibraryName LibraryType { get; }

        string FullPath { get; }

        TimeSpan ReferenceStartTime { get; }

        TimeSpan ReferenceStopTime { get; }
    }

    /// <summary>
    /// A clip that can be split: it plays its file from MediaStartTime, or its captured copy where that exists.
    /// </summary>
    public interface ISplitableMovieElement : IMovieElement
    {
        /// <summary>
        /// Passed to the timeline as the point in the media where the clip starts; the default,
        /// zero, plays from the start of the file.
        /// </summary>
        TimeSpan MediaStartTime { get; }

        /// <summary>
        /// Used instead of FullPath only when the captured file is found; otherwise FullPath plays.
        /// </summary>
        string CapturedFile { get; }
    }

    /// <summary>
    /// A title: its FullPath is the title's still picture.
    /// </summary>
    public interface ILiteralMovieElement : IMovieElement
    {
    }

    /// <summary>
    /// A music or graphic element.
    /// </summary>
    public class MovieElement : IMovieElement
    {
        public LibraryName LibraryType { get; set; }

        public string FullPath { get; set; }

        public TimeSpan ReferenceStartTime { get; set; }

        public TimeSpan ReferenceStopTime { get; set; }
    }

    /// <summary>
    /// A video clip.
    /// </summary>
    public class ClipElement : MovieElement, ISplitableMovieElement
    {
        public TimeSpan MediaStartTime { get; set; }

        public string CapturedFile { get; set; }
    }

    /// <summary>
    /// A title.
    /// </summary>
    public class TitleElement : MovieElement, ILiteralMovieElement
    {
    }
}
