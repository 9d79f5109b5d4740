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
    public string Mark { get; set; } = "";
    public IBrush MarkBrush { get; set; } = Brushes.Green;
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    /// <summary>
    /// Ok is set apart from Mark and MarkBrush. None of these values are derived from each other.
    /// </summary>
    public bool Ok { get; set; }
    public StatusRow() { }
}

/// <summary>One row of the Local / Remote / Used tables: "Mark" + file name, with an Origin line under the name.</summary>
public sealed class DeckFileRow
{
    /// <summary>
    /// New rows start unmarked.
    /// </summary>
    public string Mark { get; set; } = "\u25CB";
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public string OriginText { get; set; } = "";   // e.g. "FROM PREVIEW ROOM"
    public string DeckId { get; set; } = "";
    public string Id { get; set; } = "";
    public string Source { get; set; } = "";
    public string Folder { get; set; } = "";
    public string? Target { get; set; }
    public bool IsMarked => Mark == "\u2713";
    public string? PathAbs { get; set; }
}

public partial class MainWindow : Window
{
    /// <summary>Row layout of the setup checklist: mark, step name and a muted, wrapping detail.</summary>
    public static FuncDataTemplate<StatusRow> StatusRowTemplate { get; } = new FuncDataTemplate<StatusRow>((_, _) =>
    {
        // The mark column is 24 px and the name column is 150 px. The detail takes the remaining
        // width, so a long detail makes the row taller instead of wider.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("24,150,*"),
            Margin = new Thickness(0, 3, 0, 3),
        };

        var mark = new TextBlock { FontWeight = FontWeight.Bold };
        // These bindings name StatusRow properties as strings. Renaming a property breaks the
        // binding without a compile error.
        mark.Bind(TextBlock.TextProperty, new Binding("Mark"));
        mark.Bind(TextBlock.ForegroundProperty, new Binding("MarkBrush"));
        // With no column set, the mark sits in column 0.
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
        detail.Classes.Add("muted");
        grid.Children.Add(detail);

        return grid;
    });
}
