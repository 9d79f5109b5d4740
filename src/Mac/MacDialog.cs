using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace SlideDeckRoomClient.Mac;

/// <summary>
/// The Mac build's dialogs: a normal window with a coloured dot beside the title, title in 16/600,
/// a wrapped body and the buttons at the bottom right.
/// </summary>
public static class MacDialog
{
    public enum Kind
    {
        Info,
        Warning,
        Danger,
        Success,
        Error,
    }

    /// <summary>
    /// Info and any other kind use AccentBrush; Error shares Danger's. All four keys must exist in the application
    /// resources.
    /// </summary>
    private static IBrush BrushFor(Kind k) => (IBrush)Application.Current!.FindResource(k switch
    {
        Kind.Warning => "WarningBrush",
        Kind.Danger or Kind.Error => "DangerBrush",
        Kind.Success => "SuccessBrush",
        _ => "AccentBrush",
    })!;

    /// <summary>Resolves when the dialog closes; true if the primary button was pressed.</summary>
    private static async Task<bool> Show(Window? owner, string title, string message,
        Kind kind, string ok, string? cancel)
    {
        // Only the primary button sets this. Cancel, Escape or closing the window all leave it
        // false.
        var result = false;
        // The width is fixed and the height follows the content, so long wrapped text grows the
        // window downward.
        var win = new Window
        {
            Width = 460,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Title = title,
            ShowInTaskbar = false,
        };

        var primary = new Button
        {
            Content = ok,
            MinWidth = 90,
            IsDefault = true,
        };
        // A Danger dialog styles its primary button as "danger" rather than "primary".
        primary.Classes.Add(kind == Kind.Danger ? "danger" : "primary");
        primary.Click += (_, _) => { result = true; win.Close(); };

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 20, 0, 0),
        };
        // With no cancel text there is a single button, and closing the window still returns
        // false.
        if (cancel != null)
        {
            var c = new Button { Content = cancel, MinWidth = 90, IsCancel = true };
            c.Click += (_, _) => win.Close();
            actions.Children.Add(c);
        }
        // Added last so it sits rightmost.
        actions.Children.Add(primary);

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(new Border
        {
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            Background = BrushFor(kind),
            VerticalAlignment = VerticalAlignment.Center,
        });
        header.Children.Add(new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            TextWrapping = TextWrapping.Wrap,
        });

        var body = new StackPanel { Margin = new Thickness(24, 20) };
        body.Children.Add(header);
        if (!string.IsNullOrEmpty(message))
            body.Children.Add(new TextBlock
            {
                Text = message,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                LineHeight = 19,
            });
        body.Children.Add(actions);

        win.Content = body;
        // With no owner, or one closed to the menu bar, there is nothing to be modal to: the dialog
        // shows on its own and resolves when it closes.
        if (owner is { IsVisible: true }) await win.ShowDialog(owner);
        else
        {
            var closed = new TaskCompletionSource();
            win.Closed += (_, _) => closed.TrySetResult();
            win.Show();
            await closed.Task;
        }
        return result;
    }

    /// <summary>
    /// The result is discarded because there is only one button.
    /// </summary>
    public static Task Info(Window? owner, string title, string message, Kind kind = Kind.Info)
        => Show(owner, title, message, kind, "OK", null);

    public static Task<bool> Confirm(Window? owner, string title, string message,
        string ok = "OK", string cancel = "Cancel", Kind kind = Kind.Warning)
        => Show(owner, title, message, kind, ok, cancel);
}
