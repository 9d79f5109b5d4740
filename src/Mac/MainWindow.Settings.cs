using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Sdm.Shared;

namespace SlideDeckRoomClient.Mac
{
    /// <summary>
    /// The Room Client's window on Mac — "Room client". Setup runs in a grid-based
    /// content switcher (setup / ready) with in-app pop-up confirmations; the
    /// Windows code-behind adapted to the macOS shell and Avalonia APIs.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly string[] PptExt = { ".pptx", ".ppt", ".ppsx", ".pps", ".pptm", ".ppsm", ".potx" };
        private static readonly string[] VideoExt = { ".mp4", ".mov", ".m4v", ".wmv", ".avi", ".mkv", ".mpg", ".mpeg" };
        private static readonly string[] ImageExt = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".tif", ".tiff" };

        private void CheckPermissions(bool force = false)
        {
            // The check runs at most once every 15 seconds unless forced, so frequent refreshes
            // don't keep probing the shared folder. After a repair the caller must pass force, or
            // the old result could stand for up to 15 seconds.
            if (!force && DateTime.Now - _permissionCheckedAt < TimeSpan.FromSeconds(15)) return;
            _permissionCheckedAt = DateTime.Now;

            // A permission problem is reported only once setup is complete. Before that, the
            // banner stays hidden whatever the folder allows.
            _permissionProblem = A.Config.SetupComplete && !MacSetup.CanOpenSharedFiles(A.Config.DecksFolder);
            PermissionBanner.IsVisible = _permissionProblem;
        }

        /// <summary>What the desktop tab shows whenever the ready panel refreshes.</summary>
        private void RefreshDesktop()
        {
            var config = A.Config;
            FixPermissionsButton.IsVisible = _permissionProblem;

            if (_permissionProblem)
            {
                DesktopPreview.Source = null;
                _desktopShown = null;
                DesktopNone.IsVisible = true;
                DesktopStatus.Text = "This Mac can't open the files the preview room sends (macOS gives them to the sharing account only), " +
                    "so the desktop image can't be shown. Click Fix permissions and enter your Mac password once.";
                SetDesktopButton.IsEnabled = false;
                // Restoring doesn't read the shared folder, so the button stays available even
                // while permissions are broken.
                RestoreDesktopButton.IsVisible = config.PreviousWallpaper != null || config.AppliedDesktopImage != null;
                return;
            }

            var info = Directory.Exists(config.DecksFolder) ? DesktopImageInfo.Read(config.DecksFolder) : null;
            var path = info?.ImagePath(config.DecksFolder);

            // The preview is decoded only when the image path changes. Clearing _desktopShown on a
            // permission problem or a failed decode makes the next refresh decode it again.
            if (path != _desktopShown)
            {
                _desktopShown = path;
                try
                {
                    // Decode a small preview — the file can be a full-size image.
                    DesktopPreview.Source = path == null ? null :
                        Bitmap.DecodeToWidth(new MemoryStream(File.ReadAllBytes(path)), 480);
                }
                catch { DesktopPreview.Source = null; _desktopShown = null; }
            }
            DesktopNone.IsVisible = path == null;

            // The applied copy is saved as "event-" plus the shared file name, so matching uses
            // EndsWith. For example, "event-stage.jpg" matches "stage.jpg". If the copy has since
            // been deleted, the image no longer counts as applied and Set becomes available again.
            var applied = path != null && config.AppliedDesktopImage != null &&
                          Path.GetFileName(config.AppliedDesktopImage)!.EndsWith(info!.FileName, StringComparison.OrdinalIgnoreCase) &&
                          File.Exists(config.AppliedDesktopImage);
            DesktopStatus.Text = path == null
                ? "The preview room hasn't sent a desktop image. It's set in the preview app under Settings → Event."
                : applied ? "This is the desktop picture now."
                : $"Received {info!.SetAt:ddd d MMM HH:mm}" + (string.IsNullOrWhiteSpace(info.EventName) ? "" : " for " + info.EventName) + ".";

            SetDesktopButton.IsEnabled = path != null && !applied;
            RestoreDesktopButton.IsVisible = config.PreviousWallpaper != null || config.AppliedDesktopImage != null;
        }

        private async void FixPermissions_Click(object? sender, RoutedEventArgs e)
        {
            var config = A.Config;
            SetBusy("Fixing permissions… enter your Mac password when asked.");
            var result = await MacSetup.RunAsync(new MacSetup.Request
            {
                Mode = "repair",
                Folder = config.DecksFolder,
                ShareName = config.ShareName,
                Account = config.AccountName,
            });
            SetBusy(null);

            if (!result.Ok)
            {
                // Cancelling the password prompt is reported as "Nothing changed" rather than as a
                // failure.
                await MacDialog.Info(this, result.Cancelled ? "Nothing changed" : "Couldn't fix permissions",
                    result.Error ?? "", MacDialog.Kind.Warning);
                return;
            }
            // The permission state is forced fresh before the panels refresh, so they reflect the
            // repair.
            CheckPermissions(force: true);
            RefreshStatus();
            RefreshDesktop();
            RefreshDecks();
            if (_permissionProblem)
            {
                await MacDialog.Info(this, "Still can't open the files",
                    "Permissions were updated but the files still can't be opened. Try Run setup again in this tab.",
                    MacDialog.Kind.Warning);
            }
        }

        private async void SetDesktop_Click(object? sender, RoutedEventArgs e)
        {
            var config = A.Config;
            var info = DesktopImageInfo.Read(config.DecksFolder);
            var sharedPath = info?.ImagePath(config.DecksFolder);
            // The image may have gone since the last refresh. Refreshing then shows the "nothing
            // received" state instead of failing.
            if (sharedPath == null) { RefreshDesktop(); return; }

            try
            {
                // Take a copy we can keep for "set it back" — and keep it put: if it
                // lived in a temp folder macOS could clear it out under us.
                var folder = Path.Combine(ClientConfig.AppDataFolder, "desktop");
                Directory.CreateDirectory(folder);
                // The same shared file name always maps to the same local copy, which is
                // overwritten.
                var local = Path.Combine(folder, "event-" + info!.FileName);
                File.Copy(sharedPath, local, overwrite: true);

                // Remember what was there before — unless that's the previous event's
                // image, which we'd be throwing away.
                var before = await MacSystem.GetWallpaperAsync();
                // If the current wallpaper is already one of our copies, the earlier
                // PreviousWallpaper is kept so the user's own picture isn't lost. A null answer is
                // stored as "", which restore then treats as not found.
                if (before == null || !before.StartsWith(folder, StringComparison.OrdinalIgnoreCase))
                    config.PreviousWallpaper = before ?? "";

                var error = await MacSystem.SetWallpaperAsync(local);
                if (error != null)
                {
                    await MacDialog.Info(this, "Couldn't set the desktop", error, MacDialog.Kind.Warning);
                    return;
                }

                var old = config.AppliedDesktopImage;
                config.AppliedDesktopImage = local;
                config.Save();
                // The old copy is deleted only after the new record is saved. A copy with the same
                // name was already overwritten, so it is never deleted here.
                if (old != null && old != local) { try { File.Delete(old); } catch { } }
            }
            catch (Exception ex)
            {
                await MacDialog.Info(this, "Couldn't set the desktop", ex.Message, MacDialog.Kind.Warning);
            }
            RefreshDesktop();
        }

        private async void RestoreDesktop_Click(object? sender, RoutedEventArgs e)
        {
            var error = await RestorePreviousDesktopAsync();
            if (error != null)
                await MacDialog.Info(this, "Couldn't restore the desktop", error, MacDialog.Kind.Warning);
            RefreshDesktop();
        }

        /// <summary>
        /// Puts the desktop back to what it was, whether or not the preview room is
        /// open — also called just before the Room Client quits, so closing it doesn't
        /// leave the previous event's picture on the Mac.
        /// </summary>
        internal async Task<string?> RestorePreviousDesktopAsync()
        {
            var config = A.Config;
            var previous = config.PreviousWallpaper;
            string? error = null;

            // When there is nothing to put back, the records are still cleared below, so the
            // Restore button disappears. The error is still returned for the user.
            if (string.IsNullOrEmpty(previous) || !File.Exists(previous))
            {
                error = "The previous desktop picture can't be found, so it can't be put back automatically. " +
                        "Choose one in System Settings → Wallpaper.";
            }
            else
            {
                error = await MacSystem.SetWallpaperAsync(previous);
                if (error != null) return error;     // keep the records so we can try again
            }

            config.PreviousWallpaper = null;
            config.AppliedDesktopImage = null;
            config.Save();
            return error;
        }

        private void SaveName_Click(object? sender, RoutedEventArgs e) => SaveName();

        private void RoleBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            // _settingRole marks changes made from code, and before load the selection is still
            // being set up. Neither should save anything.
            if (_settingRole || !IsLoaded) return;                    // not the user's click
            // Index 1 means backup. Any other index, including -1, means main.
            var role = RoleBox.SelectedIndex == 1 ? "backup" : "main";
            // Comparing with the normalised stored role avoids saving and re-announcing a role
            // that hasn't changed.
            if (role == RoomRoles.Normalise(A.Config.Role)) return;
            A.Config.Role = role;
            A.SaveConfig();
            NameSavedText.Text = $"This is now the {RoomRoles.Label(role).ToLowerInvariant()}. " +
                $"In the preview room, open Settings → Rooms → Find rooms to pair it.";
            RefreshReady();
        }

        private void RoomNameBox_KeyDown(object? sender, Avalonia.Input.KeyEventArgs e)
        {
            if (e.Key == Avalonia.Input.Key.Enter) SaveName();
        }

        private async void SaveName()
        {
            var name = (RoomNameBox.Text ?? "").Trim();
            // An empty or whitespace-only name is rejected, and the box is reset to the saved
            // name.
            if (name.Length == 0)
            {
                await MacDialog.Info(this, "Room name needed", "The room name can't be empty.", MacDialog.Kind.Warning);
                RoomNameBox.Text = A.Config.RoomName;
                return;
            }
            A.Config.RoomName = name;
            A.SaveConfig();
            NameSavedText.Text = $"Saved at {DateTime.Now:HH:mm}. The preview room picks up the new name within a few seconds.";
            RefreshReady();
        }

        private void Options_Click(object? sender, RoutedEventArgs e)
        {
            A.Config.MuteNotifications = MuteBox.IsChecked == true;
            A.Config.StartWithWindows = StartupBox.IsChecked == true;
            A.Config.CheckForUpdates = AutoUpdateBox.IsChecked == true;
            A.SaveConfig();
        }

        private void OpenFolder_Click(object? sender, RoutedEventArgs e) => A.OpenDecksFolder();

        private void Rerun_Click(object? sender, RoutedEventArgs e) => ShowSetup(true);

        private async void Remove_Click(object? sender, RoutedEventArgs e)
        {
            var config = A.Config;
            var account = config.CreatedUser
                ? $", and deletes the '{config.AccountName}' account it created."
                : ".";
            var message = $"This stops sharing {config.DecksFolder} and removes the Room Client's firewall entry{account}\n\n" +
                          "The decks in the folder are not deleted. The preview room will no longer be able to send to this Mac.";
            if (!await MacDialog.Confirm(this, "Remove setup from this Mac?", message, "Remove setup", "Cancel", MacDialog.Kind.Danger))
                return;

            SetBusy("Removing setup… enter your Mac password when asked.");
            var result = await MacSetup.RunAsync(new MacSetup.Request
            {
                Mode = "remove",
                Folder = config.DecksFolder,
                ShareName = config.ShareName,
                Account = config.AccountName,
                CreatedUserBefore = config.CreatedUser,
            });
            SetBusy(null);

            // Only a cancel leaves the config untouched. Any run that got past the prompt marks
            // setup incomplete, even if some steps failed.
            if (result.Cancelled)
            {
                await MacDialog.Info(this, "Nothing changed", result.Error ?? "", MacDialog.Kind.Warning);
                return;
            }
            // One line per step, for example "✓ Name: Detail" or "✕ Name: Detail".
            var lines = string.Join("\n", result.Steps.Select(s => $"{(s.Ok ? "✓" : "✕")} {s.Name}: {s.Detail}"));

            config.SetupComplete = false;
            config.CreatedUser = false;
            A.SaveConfig();
            // The config is saved before the watcher is disposed, so the recorded state matches
            // the removal even if disposal throws.
            A.Watcher.Dispose();

            await MacDialog.Info(this, result.Ok ? "Setup removed" : "Setup partly removed", lines,
                result.Ok ? MacDialog.Kind.Info : MacDialog.Kind.Warning);

            // Nothing more to manage here, so back to the install screen.
            ShowSetup(false);
        }

        private void SetBusy(string? text)
        {
            BusyOverlay.IsVisible = text != null;
            // With null the overlay hides and the last text is left in place.
            if (text != null) BusyText.Text = text;
        }

        /// <summary>The Quit control in the tray menu — the window's own close button just hides it.</summary>
        public void AllowClose() => _quitting = true;

        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Shutting down, or the OS ending the session (shutdown/restart/log-out),
            // genuinely closes the window — otherwise the forced quit waits forever on
            // an OnClosing that just cancelled itself.
            if (_quitting || e.CloseReason is WindowCloseReason.ApplicationShutdown or WindowCloseReason.OSShutdown)
            {
                // Setting _quitting lets any further close request through as well.
                _quitting = true;
                base.OnClosing(e);
                return;
            }

            // Before setup is done, closing means "next time". Once setup works we live
            // in the tray; the app quits from the tray menu, where we put a previous
            // event's picture back onto the desktop first.
            if (A.Config.SetupComplete)
            {
                // Cancelling and hiding keeps the app running in the tray.
                e.Cancel = true;
                Hide();
            }
            else
            {
                _quitting = true;
                base.OnClosing(e);
                // Quit is posted, so it runs after this closing handler has returned.
                Avalonia.Threading.Dispatcher.UIThread.Post(A.Quit);
            }
        }
    }
}
