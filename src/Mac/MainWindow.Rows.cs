/*
 * Defines the row view models for the setup checklist and the deck file tables, and the Avalonia
 * data templates that lay those rows out. StatusRow computes its glyph and colour from Ok and
 * Warn. DeckFileRow computes its Has and Text properties from plain strings, so templates can bind
 * both visibility and text. The templates build controls in code and bind by property-name
 * strings, so renaming a view-model property breaks its binding without a compile error.
 */
using System.Net.NetworkInformation;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Sdm.Shared;
using Sdm.Shared.SyncCompare;

namespace SlideDeckRoomClient.Mac;

// ---------------------------------------------------------------------------
// View models & tiny helpers
// ---------------------------------------------------------------------------
/// <summary>One row of the setup checklist.</summary>
public sealed class StatusRow
{
    /// <summary>
    /// The glyph depends only on Ok, so a warning row still shows the check mark and differs only
    /// in colour.
    /// </summary>
    public string Mark => Ok ? "\u2713" : "\u2715";
    /// <summary>
    /// Brush choice: Ok with Warn gives WarningBrush, Ok alone gives SuccessBrush, and not Ok gives
    /// DangerBrush whatever Warn is. The lookup runs on every read and needs Application.Current to
    /// be set.
    /// </summary>
    public IBrush MarkBrush => (IBrush)Application.Current!.FindResource(Ok ? (Warn ? "WarningBrush" : "SuccessBrush") : "DangerBrush")!;
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool Ok { get; set; } = true;
    public bool Warn { get; set; }
}

/// <summary>One row of the Local / Remote / Used tables: "Mark" + file name, with an Origin line under the name.</summary>
public sealed class DeckFileRow
{
    public string Mark { get; set; } = "\u25CB";
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string OriginText { get; set; } = "";   // e.g. "FROM PREVIEW ROOM"
    public string DeckId { get; set; } = "";
    public string Id { get; set; } = "";
    public string Source { get; set; } = "";
    public string Folder { get; set; } = "";
    public string? Target { get; set; }
    /// <summary>
    /// True only when Mark is exactly the check glyph, so the default circle and any other glyph
    /// count as unmarked.
    /// </summary>
    public bool IsMarked => Mark == "\u2713";
    public string? PathAbs { get; set; }
    public RoomFile File { get; set; } = new();
    public string FullPath { get; set; } = "";
    public bool IsFolder { get; set; }
    public string TimeText { get; set; } = "";
    public IBrush OriginBrush { get; set; } = Brushes.Gray;
    public bool IsFromPreview { get; set; }
    public string Note { get; set; } = "";
    public string Media { get; set; } = "";
    public string Original { get; set; } = "";
    /// <summary>
    /// These flags are true for any non-empty string and are worked out again on every read.
    /// </summary>
    public bool HasOriginal => Original.Length > 0;
    public bool HasMedia => Media.Length > 0;
    public string MediaText => Media;
    public bool HasNote => Note.Length > 0;
    public string NoteText => Note;
}

public partial class MainWindow : Window
{
    /// <summary>Row layout of the setup checklist: mark, step name and a muted, wrapping detail.</summary>
    public static FuncDataTemplate<StatusRow> StatusRowTemplate() => new FuncDataTemplate<StatusRow>((_, _) =>
    {
        // The mark column is a fixed 24 and the name column a fixed 150. The star column gives the
        // detail a bounded width, which it needs in order to wrap.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,150,*"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        // This has no column set, so it sits in column 0.
        var mark = new TextBlock { FontWeight = FontWeight.Bold };
        mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
        mark.Bind(TextBlock.ForegroundProperty, new Binding("MarkBrush"));
        grid.Children.Add(mark);

        var name = new TextBlock { FontWeight = FontWeight.SemiBold };
        Grid.SetColumn(name, 1);
        name.Bind(TextBlock.TextProperty, new Binding("Name"));
        grid.Children.Add(name);

        var detail = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
        };
        Grid.SetColumn(detail, 2);
        detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
        // The class name lets any style with a muted selector restyle the detail text.
        detail.Classes.Add("muted");
        grid.Children.Add(detail);

        return grid;
    });

    /// <summary>Setup's steps are shown as status rows.</summary>
    private static FuncDataTemplate<StatusRow> StepRowTemplate() => StatusRowTemplate();
    /// <summary>
    /// The lambda ignores its arguments and builds a new deck item control for each realised row.
    /// </summary>
    private static FuncDataTemplate<DeckFileRow> DeckRowTemplate() => new((_, _) => ItemTemplates.BuildDeckItem());
    private static FuncDataTemplate<DeckFileRow> UsedRowTemplate() => DeckRowTemplate();
    private static FuncDataTemplate<RecentEvent> ActivityRowTemplate() => new((_, _) => ItemTemplates.BuildLogRow());
}
