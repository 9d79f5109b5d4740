using System.IO;
using System.Windows;
using System.Windows.Media;
using Sdm.Shared;

namespace SlideDeckRoomClient;

public sealed class StatusRow
{
    public string Name { get; init; } = "";
    public string Detail { get; init; } = "";
    /// <summary>
    /// A row with Ok and Warn shows a tick in the warning brush; a row that is not Ok shows a cross
    /// in the danger brush.
    /// </summary>
    public bool Ok { get; init; } = true;
    public bool Warn { get; init; }
    public string Mark => Ok ? "✓" : "✕";
    /// <summary>
    /// The brush is looked up in application resources each time it is read, so the three brush
    /// keys must exist.
    /// </summary>
    public Brush MarkBrush => (Brush)Application.Current.FindResource(Ok ? (Warn ? "WarningBrush" : "SuccessBrush") : "DangerBrush");
}

public sealed class DeckFileRow
{
    public RoomFile File { get; init; } = new();
    public string Name { get; init; } = "";
    public string FullPath { get; init; } = "";
    public string Detail { get; init; } = "";
    public string TimeText { get; init; } = "";
    public string OriginText { get; init; } = "";
    public Brush OriginBrush { get; init; } = Brushes.Gray;
    public string Note { get; init; } = "";
    public string Media { get; init; } = "";
    public string Original { get; init; } = "";
    public bool IsFolder { get; init; }
    /// <summary>
    /// A line is hidden when its text is empty, so blank note, media or original lines take no
    /// space.
    /// </summary>
    public Visibility NoteVisibility => Note.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility MediaVisibility => Media.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    public Visibility OriginalVisibility => Original.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
}
