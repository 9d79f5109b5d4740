/*
 * Builds, in code, the control trees for two kinds of list rows: a detailed card for a received
 * entry and a compact log row. Each builder returns a new tree every time it is called, and the
 * trees share no state. Every value shown comes from a binding by property name, resolved against
 * the DataContext each tree receives, so the same tree can be reused for any item that has those
 * names.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace SlideDeckRoomClient.Mac
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each call builds a fresh tree because one control instance can have only one visual
        /// parent, so rows cannot share controls.
        /// </summary>
        private static class ItemTemplates
        {
            // Card for a received entry: details on the left, origin badge and time on the right
            public static Control BuildDeckItem()
            {
                // The star column takes whatever width the Auto column leaves, so the side panel
                // keeps its natural width and only the details column gives way when space runs
                // short.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto"),
                    Margin = new Thickness(2, 4, 2, 4)
                };

                var details = new StackPanel();
                grid.Children.Add(details);

                // Ellipsis trimming works here only because the star column caps this text's
                // width; in an Auto column it would just grow.
                var name = new TextBlock
                {
                    FontSize = 15,
                    FontWeight = FontWeight.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                name.Bind(TextBlock.TextProperty, new Binding("Name"));
                details.Children.Add(name);

                var detail = new TextBlock { Margin = new Thickness(0, 2, 0, 0) };
                detail.Bind(TextBlock.TextProperty, new Binding("Detail"));
                detail.Classes.Add("muted");
                details.Children.Add(detail);

                var original = new TextBlock { Margin = new Thickness(0, 1, 0, 0) };
                original.Bind(TextBlock.TextProperty, new Binding("Original"));
                original.Classes.Add("muted");
                // A collapsed child takes no space in the StackPanel, so a card without an
                // original line stays as compact as one without this element.
                original.Bind(Visual.IsVisibleProperty, new Binding("HasOriginal"));
                details.Children.Add(original);

                // Left alignment makes the box hug its text instead of stretching across the
                // column; with wrapping on, long media text breaks only once it reaches the
                // column's width.
                var mediaBox = new Border
                {
                    Background = new SolidColorBrush(Color.FromUInt32(0xFF16263F)),
                    BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF2B4A7A)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Both the border and its text are bound, so the box hides as a unit when HasMedia
                // is false, whatever MediaText holds.
                mediaBox.Bind(Visual.IsVisibleProperty, new Binding("HasMedia"));
                var mediaText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12.5 };
                mediaText.Bind(TextBlock.TextProperty, new Binding("MediaText"));
                mediaBox.Child = mediaText;
                details.Children.Add(mediaBox);

                var noteBox = new Border
                {
                    Background = new SolidColorBrush(Color.FromUInt32(0xFF2A2416)),
                    BorderBrush = new SolidColorBrush(Color.FromUInt32(0xFF5C4A20)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(8, 4, 8, 4),
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                // Same pattern as the media box: HasNote alone decides visibility and NoteText
                // supplies the content.
                noteBox.Bind(Visual.IsVisibleProperty, new Binding("HasNote"));
                var noteText = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 13 };
                noteText.Bind(TextBlock.TextProperty, new Binding("NoteText"));
                noteBox.Child = noteText;
                details.Children.Add(noteBox);

                // Centring keeps the badge and time level with the middle of the details stack,
                // however many optional boxes are showing.
                var side = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(12, 0, 0, 0)
                };
                Grid.SetColumn(side, 1);
                grid.Children.Add(side);

                var pill = new Border();
                pill.Classes.Add("pill");
                // The background comes from the item's OriginBrush rather than a fixed color, so
                // each origin can have its own badge color; the rest of its look comes from the
                // style matching the pill class.
                pill.Bind(Border.BackgroundProperty, new Binding("OriginBrush"));
                pill.HorizontalAlignment = HorizontalAlignment.Right;
                var originText = new TextBlock
                {
                    Foreground = Brushes.White,
                    FontSize = 11,
                    FontWeight = FontWeight.SemiBold
                };
                originText.Bind(TextBlock.TextProperty, new Binding("OriginText"));
                pill.Child = originText;
                side.Children.Add(pill);

                var time = new TextBlock
                {
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 4, 0, 0)
                };
                time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
                time.Classes.Add("muted");
                side.Children.Add(time);

                return grid;
            }

            // Compact log row: time, kind, file name
            public static Control BuildLogRow()
            {
                // Each row is its own Grid, so the fixed 130 and 150 widths keep the columns lined
                // up from row to row, which Auto sizing could not do.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("130,150,*"),
                    Margin = new Thickness(0, 2, 0, 2)
                };

                // With no column set, the time goes in column 0 by default.
                var time = new TextBlock();
                time.Bind(TextBlock.TextProperty, new Binding("TimeText"));
                time.Classes.Add("muted");
                grid.Children.Add(time);

                var kind = new TextBlock
                {
                    FontWeight = FontWeight.SemiBold,
                    FontSize = 12
                };
                Grid.SetColumn(kind, 1);
                kind.Bind(TextBlock.TextProperty, new Binding("Kind"));
                grid.Children.Add(kind);

                var fileName = new TextBlock
                {
                    FontSize = 12,
                    TextTrimming = TextTrimming.CharacterEllipsis
                };
                // The file name gets the remaining width and trims with an ellipsis, so long names
                // never widen the row.
                Grid.SetColumn(fileName, 2);
                fileName.Bind(TextBlock.TextProperty, new Binding("FileName"));
                grid.Children.Add(fileName);

                return grid;
            }
        }
    }
}
