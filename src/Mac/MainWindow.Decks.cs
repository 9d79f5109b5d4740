/*
 * Runs the Decks tab of the room window. It lists the decks folder as two lists, unused decks and
 * used decks, and wires the picker, drag-and-drop, double-taps and buttons that add, open, mark,
 * return and remove decks. Actions that change the folder end in RefreshDecks, which rebuilds both
 * lists from disk, restores each list's selection by name and then calls UpdateDeckButtons. The
 * sync check and the Remove button share RemoveDecksAsync, which moves items into the _removed
 * folder. Opening a deck first checks that the file can be read, and points to Fix permissions
 * when it can't.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Sdm.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SlideDeckRoomClient.Mac;

/// <summary>
/// The room window.
/// </summary>
public partial class MainWindow : Window
{
    // The kind shown for a single file, taken from its extension.
    private static string KindOf(string name)
    {
        // The extension keeps its dot and is lowercased, so ".PPTX" and ".pptx" match the same
        // set. For the fallback, "notes.txt" gives ".txt" and then "TXT file". A name with no
        // extension gives "" and then "File".
        var ext = Path.GetExtension(name).ToLowerInvariant();
        if (PptExt.Contains(ext)) return "PowerPoint";
        if (ext == ".pdf") return "PDF";
        if (VideoExt.Contains(ext)) return "Video";
        if (ImageExt.Contains(ext)) return "Image";
        if (ext == ".key") return "Keynote";
        return ext.Length > 1 ? ext.TrimStart('.').ToUpperInvariant() + " file" : "File";
    }

    // --- Decks ------------------------------------------------------------

    /// <summary>
    /// Re-scans the decks folder. Keeps the current selection rather than
    /// clearing it on each refresh.
    /// </summary>
    private void RefreshDecks()
    {
        var folder = A.Config.DecksFolder;

        List<RoomFile> all;
        try
        {
            // A missing folder, or any error while listing it, gives an empty list. The tab then
            // shows its empty state instead of throwing.
            all = Directory.Exists(folder) ? Protocol.ListDeckFolder(folder) : new();
        }
        catch { all = new(); }

        // DeckInfo.IsHidden splits the listing. Hidden entries form the used list, with the most
        // recently used first. The rest are the unused decks.
        var unused = all.Where(f => !DeckInfo.IsHidden(f.Name)).ToList();
        var used   = all.Where(f => DeckInfo.IsHidden(f.Name)).OrderByDescending(f => f.UsedAt).ToList();

        // The selected names are captured before ItemsSource is replaced, because a new source
        // starts with nothing selected. Both sides compare the row's display Name, which has a
        // trailing "/" for folders, so folder selections match too.
        var selectedNames = DeckFiles.SelectedItems?.Cast<DeckFileRow>().Select(r => r.Name).ToHashSet()
                            ?? new HashSet<string>();

        // Unused decks are listed with the most recently modified first.
        var rows = unused.OrderByDescending(f => f.ModifiedUtc).Select(f => MakeRow(folder, f)).ToList();
        DeckFiles.ItemsSource = rows;
        foreach (var r in rows.Where(r => selectedNames.Contains(r.Name)))
            DeckFiles.SelectedItems.Add(r);
        NoDecksText.IsVisible = rows.Count == 0;

        var fromPreview = rows.Count(r => r.IsFromPreview);
        // For example, 3 unused rows (1 from the preview) and 2 used give "3 decks · 1 from the
        // preview room · 2 used". With no unused rows and 2 used, the text reads "All decks are
        // marked as used · 2 used".
        DeckCountText.Text =
            (rows.Count > 0
                ? $"{rows.Count} deck{(rows.Count == 1 ? "" : "s")}" +
                  (fromPreview > 0 ? $" · {fromPreview} from the preview room" : "")
                : used.Count > 0 ? "All decks are marked as used" : "") +
            (used.Count > 0 ? $" · {used.Count} used" : "");

        var usedSelected = UsedFiles.SelectedItems?.Cast<DeckFileRow>().Select(r => r.Name).ToHashSet()
                           ?? new HashSet<string>();

        var usedRows = used.Select(f => MakeRow(folder, f, used: true)).ToList();
        UsedFiles.ItemsSource = usedRows;
        foreach (var r in usedRows.Where(r => usedSelected.Contains(r.Name)))
            UsedFiles.SelectedItems.Add(r);
        NoUsedText.IsVisible = usedRows.Count == 0;
        UsedCountText.Text = usedRows.Count > 0
            ? $"{usedRows.Count} used deck{(usedRows.Count == 1 ? "" : "s")} · still in the decks folder"
            : "";
        // The tab header shows the count only when the used list has rows.
        UsedTab.Header = usedRows.Count > 0 ? $"Used decks ({usedRows.Count})" : "Used decks";

        // This runs last, so the button states follow the restored selections.
        UpdateDeckButtons();
    }

    private void UpdateDeckButtons()
    {
        // A null SelectedItems counts as zero. Open needs exactly one selected row, while Mark and
        // Remove take any number above zero.
        var n = DeckFiles.SelectedItems?.Count ?? 0;
        OpenDeckButton.IsEnabled = n == 1;
        MarkUsedButton.IsEnabled = n > 0;
        RemoveDeckButton.IsEnabled = n > 0;
        MarkUsedButton.Content = n > 1 ? $"Mark {n} as used" : "Mark as used";

        var u = UsedFiles.SelectedItems?.Count ?? 0;
        ReturnDeckButton.IsEnabled = u > 0;
        ReturnDeckButton.Content = u > 1 ? $"Return {u} to decks" : "Return to decks";
        OpenUsedButton.IsEnabled = u == 1;
    }

    private DeckFileRow MakeRow(string folder, RoomFile f, bool used = false)
    {
        var info = DeckInfo.Read(folder, f.Name);
        // Only a sidecar whose AddedInRoom is true counts as added in room.
        var isMine = info?.AddedInRoom == true;
        // A file can look like a preview room file while its sidecar can't be
        // read, for example while sharing is off. Keep that visible too.
        var fromPreview = !isMine && (info != null || A.Watcher.IsFromPreview(f.Name));

        // A folder shows as a PNG slide set with its file count, for example FileCount 1 gives
        // "PNG slides · 1 slide".
        var kind = !f.IsFolder ? KindOf(f.Name) : $"PNG slides · {f.FileCount} slide{(f.FileCount == 1 ? "" : "s")}";
        // The origin tag is chosen in order: added in room, then from the preview room, then in
        // folder. Used rows show UsedAt as stored when it has a value. Every other row shows the
        // modified time converted to local time.
        return new DeckFileRow
        {
            File = f,
            Name = f.IsFolder ? f.Name + "/" : f.Name,   // a folder reads as one
            FullPath = Path.Combine(folder, f.Name),
            IsFolder = f.IsFolder,
            IsFromPreview = fromPreview,
            Detail = kind + " · " + Protocol.FormatBytes(f.Size),
            TimeText = used && f.UsedAt != null
                ? $"Used {f.UsedAt.Value:ddd HH:mm}"
                : $"{f.ModifiedUtc.ToLocalTime():ddd HH:mm}",
            OriginText = isMine ? "ADDED IN ROOM" : fromPreview ? "FROM PREVIEW ROOM" : "IN FOLDER",
            OriginBrush = Res(isMine ? "AccentBrush" : fromPreview ? "SuccessBrush" : "MutedBrush"),
            Note = info?.Note ?? "",
            Media = info?.Media ?? "",
            Original = info?.OriginalName is { Length: > 0 } o ? "Speaker's file: " + o : "",
        };
    }

    private void UsedFiles_SelectionChanged(object? s, SelectionChangedEventArgs e) => UpdateDeckButtons();

    /// <summary>
    /// Double-tapping a used deck opens it the same way as the Open button below.
    /// </summary>
    private void UsedFiles_DoubleTapped(object? s, TappedEventArgs e)
        => OpenRow(UsedFiles.SelectedItem as DeckFileRow);

    private void OpenUsed_Click(object? s, RoutedEventArgs e) => OpenRow(UsedFiles.SelectedItem as DeckFileRow);

    /// <summary>
    /// The decks check: compares this machine's decks with what the preview
    /// room expects and lets you remove what doesn't belong.
    /// </summary>
    private async void RefreshList_Click(object? s, RoutedEventArgs e)
    {
        // The handler is async void, so it can be clicked again while an earlier check is still
        // awaiting. This flag turns the second click away, and the finally block clears it on
        // every path.
        if (_syncChecking) return;
        _syncChecking = true;

        try
        {
            // The permission check and refresh run before the check starts, so _permissionProblem
            // and the lists are current when the report text is built.
            CheckPermissions(true);
            RefreshDecks();
            SetBusy("Checking…");

            // The progress callback hops onto the UI thread with Post before calling SetBusy.
            var report = await SyncCheck.RunAsync(A.Config, t => Dispatcher.UIThread.Post(() => SetBusy(t)));
            SetBusy(null);
            // The decks and desktop lists are rebuilt again once the check finishes, so they show
            // the folder as it is now.
            RefreshDecks();
            RefreshDesktop();

            var text = report.ToText(A.Config.IsBackup);
            if (_permissionProblem)
                text = "This Mac can't open some of the preview room's files: click Fix permissions " +
                       "at the top of the Decks tab.\n\n" + text;

            // The result is clean only when all five conditions hold. With nothing to remove, the
            // dialog kind is Success when clean, Error when there is no manifest or a permission
            // problem, and Warning otherwise.
            var clean = !_permissionProblem && report.Manifest != null && report.PreviewDiffs.Count == 0
                        && report.PartnerError == null && report.PartnerDiffs.Count == 0;
            var removable = report.Removable;

            if (removable.Count == 0)
            {
                await MacDialog.Info(this, clean ? "Everything is in step" : "Refresh list", text,
                    clean ? MacDialog.Kind.Success
                    : report.Manifest == null || _permissionProblem ? MacDialog.Kind.Error
                    : MacDialog.Kind.Warning);
                return;
            }

            // For example, 1 gives "1 item isn't expected on this machine. Remove it?" and 3 gives
            // "3 items aren't expected on this machine. Remove them?".
            text += $"\n\n{removable.Count} item{(removable.Count == 1 ? " isn't" : "s aren't")} expected " +
                    $"on this machine. Remove {(removable.Count == 1 ? "it" : "them")}? They're moved to the " +
                    $"_removed folder, not deleted.";

            if (!await MacDialog.Confirm(this, "Refresh list", text, $"Remove {removable.Count}", "Keep",
                                         MacDialog.Kind.Warning))
                return;

            // The report's FileName goes through as given, the same kind of name the Remove button
            // passes.
            await RemoveDecksAsync(removable.Select(d => (d.FileName, d.IsFolder)).ToList());
        }
        catch (Exception ex)
        {
            // The busy text is cleared first, so the window isn't left showing progress behind the
            // error dialog.
            SetBusy(null);
            await MacDialog.Info(this, "Couldn't check", ex.Message, MacDialog.Kind.Warning);
        }
        finally { _syncChecking = false; }
    }

    /// <summary>
    /// Asks, then moves the selected decks off this machine into the _removed folder.
    /// </summary>
    private async void RemoveDeck_Click(object? s, RoutedEventArgs e)
    {
        var rows = DeckFiles.SelectedItems?.Cast<DeckFileRow>().ToList() ?? new List<DeckFileRow>();
        if (rows.Count == 0) return;

        var folder = A.Config.DecksFolder;
        // This finds the selected decks the preview room still expects. The warning below says the
        // next sync check would bring them back.
        var fromPreview = rows.Where(r => SyncCheck.PreviewRoomExpects(folder, r.File))
                              .Select(r => r.Name).ToList();

        var body = (rows.Count == 1 ? rows[0].Name + " will be" : $"These {rows.Count} decks will be") +
                   " moved off this machine into the _removed folder (not deleted)." +
                   (fromPreview.Count > 0
                        ? "\n\nThe preview room sent " + string.Join(", ", fromPreview) +
                          ". Unless it's pulled back in the preview room, the next sync check puts it back."
                        : "");
        if (!await MacDialog.Confirm(this, rows.Count == 1 ? "Remove this deck?" : $"Remove {rows.Count} decks?", body,
                                     "Remove", "Cancel", MacDialog.Kind.Danger))
            return;

        // The row's File.Name is passed rather than its display Name, because the display Name of
        // a folder has a trailing "/".
        await RemoveDecksAsync(rows.Select(r => (r.File.Name, r.IsFolder)).ToList());
    }

    private async Task RemoveDecksAsync(List<(string Name, bool IsFolder)> decks)
    {
        // SyncCheck.Remove returns a list of problem messages. The refresh runs either way, so
        // items that did move disappear from the list.
        var problems = SyncCheck.Remove(A.Config.DecksFolder, decks);
        RefreshDecks();

        if (problems.Count > 0)
            await MacDialog.Info(this, "Some weren't removed", string.Join("\n", problems), MacDialog.Kind.Warning);
    }

    private async void AddDeck_Click(object? s, RoutedEventArgs e)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Add a deck to this room",
            AllowMultiple = true,
            FileTypeFilter = new[]
            {
                new FilePickerFileType("Presentations and media")
                { Patterns = RoomAdd.Extensions.Select(x => "*" + x).ToList() },
                FilePickerFileTypes.All,
            },
        });
        // Items with no local path give null and are dropped by OfType<string>.
        var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths.Count > 0) await AddDecksAsync(paths);
    }

    private void DeckFiles_DragOver(object? s, DragEventArgs e)
    {
        // Only drags that carry files get the Copy effect. Anything else shows as not droppable.
        e.DragEffects = e.Data.Contains(DataFormats.Files) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private async void DeckFiles_Drop(object? s, DragEventArgs e)
    {
        var paths = e.Data.GetFiles()?.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
        if (paths is { Count: > 0 }) await AddDecksAsync(paths);
    }

    /// <summary>
    /// Copies local decks into the decks folder, one after the other, and
    /// reports what was added, skipped or failed.
    /// </summary>
    private async Task AddDecksAsync(IEnumerable<string> paths)
    {
        // Paths that aren't existing files, folders included, are dropped without a message.
        // Existing files that RoomAdd.IsDeck rejects are reported as skipped.
        var files = paths.Where(File.Exists).ToList();
        var skipped = files.Where(f => !RoomAdd.IsDeck(f)).Select(Path.GetFileName).ToList();
        files = files.Where(RoomAdd.IsDeck).ToList();
        if (files.Count == 0)
        {
            await MacDialog.Info(this, "Nothing to add",
                "Choose presentations (PowerPoint, PDF, Keynote), videos or images.", MacDialog.Kind.Warning);
            return;
        }

        var folder = A.Config.DecksFolder;
        var role = A.Config.Role;
        var added = new List<string>();
        var errors = new List<string>();

        // The files are added one at a time, each on the thread pool, so the window stays
        // responsive. Each failure is recorded per file, and the loop goes on to the rest.
        for (var i = 0; i < files.Count; i++)
        {
            var src = files[i];
            SetBusy($"Adding {Path.GetFileName(src)}" + (files.Count > 1 ? $" ({i + 1} of {files.Count})" : "") + "…");
            try
            {
                // RoomAdd.Add returns the name that is collected for the summary. It also receives
                // the watcher's ExpectLocalAdd.
                added.Add(await Task.Run(() => RoomAdd.Add(folder, src, role, A.Watcher.ExpectLocalAdd)));
            }
            catch (UnauthorizedAccessException)
            {
                // An access error gets the permissions hint instead of the raw exception message.
                errors.Add(Path.GetFileName(src) + ": this Mac can't write to the decks folder's info files " +
                           "yet. Click Fix permissions first.");
            }
            catch (Exception ex) { errors.Add(Path.GetFileName(src) + ": " + ex.Message); }
        }
        SetBusy(null);
        RefreshDecks();

        // Any error or skipped file shows the warning list. The summary of added decks appears
        // only when everything selected went through.
        if (errors.Count > 0 || skipped.Count > 0)
            await MacDialog.Info(this, errors.Count > 0 ? "Some decks weren't added" : "Some files were skipped",
                string.Join("\n", errors.Concat(skipped.Select(s => s + ": not a presentation, video or image"))),
                MacDialog.Kind.Warning);
        else if (added.Count > 0)
            await MacDialog.Info(this,
                added.Count == 1 ? "Deck added" : $"{added.Count} decks added",
                $"{string.Join(", ", added)} {(added.Count == 1 ? "is" : "are")} in the decks folder. The preview room " +
                $"adds {(added.Count == 1 ? "it" : "them")} to its list, tagged Added in room" +
                (A.Config.IsBackup ? ", and copies it to this room's main machine." : ", and copies it to the backup machine if the room has one."),
                MacDialog.Kind.Info);
    }

    private async void MarkUsed_Click(object? s, RoutedEventArgs e)
    {
        var rows = DeckFiles.SelectedItems?.Cast<DeckFileRow>().ToList() ?? new List<DeckFileRow>();
        if (rows.Count == 0) return;

        // If marking fails, the handler returns before any watcher entries are added or the lists
        // refresh.
        try { UsedDecks.Mark(A.Config.DecksFolder, rows.Select(r => r.File)); }
        catch (Exception ex)
        {
            await MacDialog.Info(this, "Couldn't mark as used",
                ex is UnauthorizedAccessException
                    ? "This Mac can't write to the preview room's files yet. Click Fix permissions at the top of the Decks tab first."
                    : ex.Message, MacDialog.Kind.Warning);
            return;
        }
        // The watcher gets one "Used" entry per row, keyed by display Name.
        foreach (var r in rows)
            A.Watcher.Add("Used", r.Name);
        RefreshDecks();
    }

    private async void ReturnDeck_Click(object? s, RoutedEventArgs e)
    {
        var rows = UsedFiles.SelectedItems?.Cast<DeckFileRow>().ToList() ?? new List<DeckFileRow>();
        if (rows.Count == 0) return;

        // As with removal, the plain File.Name is passed, not the display Name.
        try { UsedDecks.Return(A.Config.DecksFolder, rows.Select(r => r.File.Name)); }
        catch (Exception ex)
        {
            await MacDialog.Info(this, "Couldn't return the deck", ex.Message, MacDialog.Kind.Warning);
            return;
        }
        foreach (var r in rows)
            A.Watcher.Add("Returned", r.Name);
        RefreshDecks();
    }

    private void DeckFiles_SelectionChanged(object? s, SelectionChangedEventArgs e) => UpdateDeckButtons();
    /// <summary>
    /// A double-tap and the Open button share one path, which acts on the list's SelectedItem.
    /// </summary>
    private void DeckFiles_DoubleTapped(object? s, TappedEventArgs e) => OpenSelected();
    private void OpenDeck_Click(object? s, RoutedEventArgs e) => OpenSelected();

    private void OpenSelected() => OpenRow(DeckFiles.SelectedItem as DeckFileRow);

    /// <summary>
    /// Open a deck with its default app. A deck folder is opened as a folder.
    /// </summary>
    private async void OpenRow(DeckFileRow? row)
    {
        // Nothing happens when no row is selected.
        if (row == null) return;

        // The sharing account owns these files. Opening one from here runs as
        // the user, and a pptx they can't read comes up blank.
        if (!CanRead(row.FullPath))
        {
            // The permission check runs again so the Decks tab reflects the problem before the
            // dialog explains it.
            CheckPermissions(true);
            await MacDialog.Info(this, "This Mac can't open the deck",
                "macOS only lets the sharing account open files the preview room sends, so PowerPoint can't read it. " +
                "Click Fix permissions at the top of the Decks tab and enter your Mac password once, then open it again.",
                MacDialog.Kind.Warning);
            return;
        }

        // A deck folder opens as a folder. A single file opens in its default app.
        MacSystem.Open(row.FullPath);
    }

    /// <summary>
    /// Whether this account can actually read the file, or the first file of
    /// a deck folder.
    /// </summary>
    private static bool CanRead(string path)
    {
        try
        {
            // For a folder, only the first enumerated file is test-opened. An empty folder counts
            // as readable.
            var file = Directory.Exists(path) ? Directory.EnumerateFiles(path).FirstOrDefault() : path;
            if (file == null) return true;              // an empty deck folder
            using var _ = File.OpenRead(file);
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return true; }             // open elsewhere, not a permission problem
    }
}
