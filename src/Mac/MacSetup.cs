/*
 * Shares this Mac's decks folder over SMB, repairs local access to it, or undoes the sharing. It
 * writes a bash script and a request file of shell variable assignments to the app's work folder,
 * then runs the script once through osascript with administrator rights. The script reports
 * progress as STEP lines and ends with a RESULT line on standard output, which Parse turns into a
 * SetupResult whose steps keep the script's order. A cancelled password prompt or a failed
 * osascript run is instead reported from the exit code and error text, and both temporary files
 * are deleted however the run ends.
 */
using System.Text;

namespace SlideDeckRoomClient.Mac;

/// <summary>
/// Holds one STEP line from the script: Ok is true when its first field is "1", Name is the step
/// title and Detail the message shown for it.
/// </summary>
public sealed class SetupStep
{
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";
    public bool Ok { get; set; }
}

public sealed class SetupResult
{
    public bool Ok { get; set; }
    /// <summary>
    /// Set only when the password prompt was cancelled, in which case the script never ran.
    /// </summary>
    public bool Cancelled { get; set; }
    public string? Error { get; set; }
    /// <summary>
    /// True only when the RESULT line's second field is "1". The script writes that only after
    /// creating the sharing account in this run, so an account that already existed leaves it 0.
    /// </summary>
    public bool CreatedUser { get; set; }
    public List<SetupStep> Steps { get; } = [];
}

/// <summary>
/// Shares this Mac's decks folder with the preview room: a hidden sharing-only account, folder
/// permissions for that account and the signed-in user, SMB file sharing, the share itself and a
/// firewall entry for the Room Client. Everything runs as one script with administrator rights.
/// </summary>
public static class MacSetup
{
    /// <summary>
    /// The script sources the request file given as its first argument, deletes that file at once,
    /// then branches on MODE. fail emits a failing STEP and ends through finish, which exits 0, so
    /// a failed step reaches the caller as RESULT|0 in standard output rather than as a nonzero
    /// osascript exit. In remove mode a failed step sets OK=0 but the remaining steps still run. An
    /// unknown MODE prints RESULT|0|0 with no steps.
    /// </summary>
    private const string Script = """
        #!/bin/bash
        REQ="$1"
        . "$REQ"
        rm -f "$REQ"
        export PATH=/usr/bin:/bin:/usr/sbin:/sbin
        CREATED=0
        OK=1
        step() { echo "STEP|$1|$2|$3"; }
        finish() { echo "RESULT|$OK|$CREATED"; exit 0; }
        fail() { step 0 "$1" "$2"; OK=0; finish; }

        # Files the preview room sends are created by the sharing account, and macOS file sharing gives them
        # owner-only permissions. Give this Mac's signed-in user full access too, inherited by everything new,
        # and add it to anything already there, so the Room Client, Keynote and PowerPoint can open them.
        LOCAL_DIR_ACE="$CONSOLE_USER allow list,add_file,search,delete,add_subdirectory,delete_child,readattr,writeattr,readextattr,writeextattr,readsecurity,file_inherit,directory_inherit"
        LOCAL_FILE_ACE="$CONSOLE_USER allow read,write,append,delete,readattr,writeattr,readextattr,writeextattr,readsecurity"
        grant_local_access() {
          chmod -a "$LOCAL_DIR_ACE" "$FOLDER" >/dev/null 2>&1
          chmod +a "$LOCAL_DIR_ACE" "$FOLDER" || return 1
          find "$FOLDER" -mindepth 1 -type d -exec chmod -a "$LOCAL_DIR_ACE" {} + >/dev/null 2>&1
          find "$FOLDER" -mindepth 1 -type d -exec chmod +a "$LOCAL_DIR_ACE" {} + 2>/dev/null
          find "$FOLDER" -mindepth 1 -type f -exec chmod -a "$LOCAL_FILE_ACE" {} + >/dev/null 2>&1
          find "$FOLDER" -mindepth 1 -type f -exec chmod +a "$LOCAL_FILE_ACE" {} + 2>/dev/null
          return 0
        }

        share_path_for() {
          sharing -l 2>/dev/null | awk -v n="$1" '
            /^name:/ { name=$0; sub(/^name:[ \t]*/, "", name) }
            /^path:/ { p=$0; sub(/^path:[ \t]*/, "", p); if (name == n) print p }'
        }

        if [ "$MODE" = "setup" ]; then
          # 1. Decks folder, owned by the signed-in user so they can manage it in Finder.
          mkdir -p "$FOLDER" || fail "Decks folder" "Couldn't create $FOLDER"
          chown "$CONSOLE_USER" "$FOLDER" 2>/dev/null
          chmod 755 "$FOLDER"
          step 1 "Decks folder" "$FOLDER"

          # 2. Hidden sharing-only account (no home folder, can't log in).
          if id "$ACCOUNT" >/dev/null 2>&1; then
            dscl . -passwd "/Users/$ACCOUNT" "$PASSWORD" >/dev/null 2>&1 || fail "Network account" "Couldn't set the password for '$ACCOUNT'."
            MSG="Account '$ACCOUNT' already existed - password updated"
          else
            LOG=$(sysadminctl -addUser "$ACCOUNT" -fullName "Slide Deck share" -password "$PASSWORD" -home /var/empty -shell /usr/bin/false 2>&1)
            id "$ACCOUNT" >/dev/null 2>&1 || fail "Network account" "Couldn't create the account: $(echo "$LOG" | tail -1)"
            CREATED=1
            MSG="Created hidden account '$ACCOUNT'"
          fi
          dscl . -create "/Users/$ACCOUNT" IsHidden 1 >/dev/null 2>&1
          # File sharing needs the SMB form of the password, which macOS only stores once this is on and the password is set again.
          pwpolicy -u "$ACCOUNT" -sethashtypes SMB-NT on >/dev/null 2>&1
          dscl . -passwd "/Users/$ACCOUNT" "$PASSWORD" >/dev/null 2>&1
          step 1 "Network account" "$MSG"

          # 3. Let the account add, change and move files in the decks folder (inherited by everything inside).
          chmod +a "$ACCOUNT allow list,add_file,search,delete,add_subdirectory,delete_child,readattr,writeattr,readextattr,writeextattr,readsecurity,file_inherit,directory_inherit" "$FOLDER" \
            || fail "Folder permissions" "Couldn't give '$ACCOUNT' access to $FOLDER"
          step 1 "Folder permissions" "'$ACCOUNT' can add, change and move files"
          grant_local_access || fail "Local access" "Couldn't give $CONSOLE_USER access to files in $FOLDER"
          step 1 "Local access" "$CONSOLE_USER can open everything the preview room sends"

          # 4. Turn on SMB file sharing.
          defaults write /Library/Preferences/SystemConfiguration/com.apple.smb.server EnabledServices -array disk
          launchctl enable system/com.apple.smbd >/dev/null 2>&1
          launchctl bootstrap system /System/Library/LaunchDaemons/com.apple.smbd.plist >/dev/null 2>&1
          step 1 "File sharing" "SMB file sharing is on"

          # 5. Share the folder over SMB only, no guest access.
          EXISTING=$(share_path_for "$SHARE")
          if [ -n "$EXISTING" ] && [ "${EXISTING%/}" != "${FOLDER%/}" ]; then
            fail "Shared folder" "A share called '$SHARE' already exists for $EXISTING. Choose a different share name."
          fi
          [ -n "$EXISTING" ] && sharing -r "$SHARE" >/dev/null 2>&1
          LOG=$(sharing -a "$FOLDER" -S "$SHARE" -s 001 -g 000 2>&1) || fail "Shared folder" "Couldn't share the folder: $(echo "$LOG" | tail -1)"
          step 1 "Shared folder" "$SHAREPATH"

          # 6. Let the Room Client answer the preview room (file sharing itself is allowed by macOS).
          FW=/usr/libexec/ApplicationFirewall/socketfilterfw
          if [ -x "$FW" ] && [ -n "$APP" ]; then
            "$FW" --add "$APP" >/dev/null 2>&1
            "$FW" --unblockapp "$APP" >/dev/null 2>&1
          fi
          step 1 "Firewall" "Room Client allowed to answer the preview room"

          # 7. Check.
          if [ "$(share_path_for "$SHARE")" = "" ]; then fail "Share check" "The share doesn't appear in the sharing list."; fi
          step 1 "Share check" "'$SHARE' is listed as shared"
          finish
        fi

        if [ "$MODE" = "repair" ]; then
          [ -d "$FOLDER" ] || fail "Decks folder" "$FOLDER doesn't exist"
          grant_local_access || fail "Local access" "Couldn't give $CONSOLE_USER access to files in $FOLDER"
          step 1 "Local access" "$CONSOLE_USER can open everything the preview room sends"
          finish
        fi

        if [ "$MODE" = "remove" ]; then
          if [ -n "$(share_path_for "$SHARE")" ]; then
            sharing -r "$SHARE" >/dev/null 2>&1 && step 1 "Shared folder" "Stopped sharing" || { step 0 "Shared folder" "Couldn't stop sharing '$SHARE'"; OK=0; }
          else
            step 1 "Shared folder" "The folder was not shared"
          fi
          FW=/usr/libexec/ApplicationFirewall/socketfilterfw
          [ -x "$FW" ] && [ -n "$APP" ] && "$FW" --remove "$APP" >/dev/null 2>&1
          step 1 "Firewall" "Room Client entry removed"
          if [ "$CREATED_BEFORE" = "1" ] && id "$ACCOUNT" >/dev/null 2>&1; then
            chmod -a "$ACCOUNT allow list,add_file,search,delete,add_subdirectory,delete_child,readattr,writeattr,readextattr,writeextattr,readsecurity,file_inherit,directory_inherit" "$FOLDER" >/dev/null 2>&1
            sysadminctl -deleteUser "$ACCOUNT" >/dev/null 2>&1 && step 1 "Network account" "Deleted '$ACCOUNT'" || { step 0 "Network account" "Couldn't delete '$ACCOUNT'"; OK=0; }
          else
            step 1 "Network account" "Left '$ACCOUNT' in place (it existed before setup)"
          fi
          finish
        fi
        echo "RESULT|0|0"
        """;

    /// <summary>What setup, repair or removal should act on.</summary>
    public sealed class Request
    {
        /// <summary>
        /// The script acts on "setup", "repair" or "remove". Any other value gets no steps and a
        /// failed result whose error is "Setup didn't finish.".
        /// </summary>
        public string Mode { get; init; } = "setup";
        public string Folder { get; init; } = "";
        public string ShareName { get; init; } = "";
        public string Account { get; init; } = "";
        public string Password { get; init; } = "";
        /// <summary>
        /// When true, remove mode deletes the sharing account; otherwise it leaves the account in
        /// place.
        /// </summary>
        public bool CreatedUserBefore { get; init; }
    }

    /// <summary>
    /// Whether this Mac's account can open the files the decks folder holds.
    ///
    /// Files the preview room sends are created by the sharing account, and macOS can give them
    /// owner-only rights, so the Room Client gets "Permission denied" on them. Probes a few files
    /// themselves instead of guessing from ownership.
    /// </summary>
    public static bool CanOpenSharedFiles(string folder)
    {
        try
        {
            // A folder that doesn't exist holds nothing that could fail to open, so it reports
            // true.
            if (!Directory.Exists(folder)) return true;
            // A few visible files at the top level and a few in the .sdm folder.
            var probes = Directory.EnumerateFiles(folder)
                .Where(f => !Path.GetFileName(f).StartsWith('.'))
                .Take(3)
                .ToList();
            var sdm = Path.Combine(folder, ".sdm");
            if (Directory.Exists(sdm)) probes.AddRange(Directory.EnumerateFiles(sdm).Take(3));
            foreach (var file in probes)
                using (File.OpenRead(file)) { }
            return true;
        }
        // Permission errors are a "no"; anything else (a file being saved or removed meanwhile) is not.
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return true; }
    }

    public static async Task<SetupResult> RunAsync(Request req)
    {
        var workDir = Path.Combine(ClientConfig.AppDataFolder, "work");
        Directory.CreateDirectory(workDir);
        var session = Guid.NewGuid().ToString("N");
        var scriptPath = Path.Combine(workDir, "setup-" + session + ".sh");
        var reqPath = Path.Combine(workDir, "req-" + session + ".env");
        // Converted to Unix line endings so bash doesn't see a trailing carriage return on each
        // line.
        await File.WriteAllTextAsync(scriptPath, Script.Replace("\r\n", "\n"));

        var sb = new StringBuilder();
        // Each value is wrapped in single quotes, and every embedded quote is closed, escaped and
        // reopened, so sourcing gives the value verbatim: it's becomes 'it'\''s'.
        void Set(string key, string value) =>
            sb.Append(key).Append("='").Append(value.Replace("'", "'\\''")).Append("'\n");

        Set("MODE", req.Mode);
        Set("FOLDER", req.Folder);
        Set("SHARE", req.ShareName);
        Set("ACCOUNT", req.Account);
        Set("PASSWORD", req.Password);
        // The signed-in user's name goes into the ACL entries the script grants alongside the
        // sharing account's.
        Set("CONSOLE_USER", Environment.UserName);
        // Falls back from the app bundle to the process executable. An empty value makes the
        // script skip its firewall changes.
        Set("APP", MacSystem.AppBundlePath ?? Environment.ProcessPath ?? "");
        // Gives the UNC form \\host\share, which the setup step shows as the shared folder's
        // detail.
        Set("SHAREPATH", "\\\\" + ClientConfig.ShareHost + "\\" + req.ShareName);
        Set("CREATED_BEFORE", req.CreatedUserBefore ? "1" : "0");
        await File.WriteAllTextAsync(reqPath, sb.ToString());
        try
        {
            // Narrows both files to owner read and write. If that throws, the run goes on with the
            // files' existing modes.
            File.SetUnixFileMode(reqPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            File.SetUnixFileMode(scriptPath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }
        catch { }

        try
        {
            var prompt = req.Mode switch
            {
                "remove" => "Slide Deck Room Client needs your password to stop sharing the decks folder.",
                "repair" => "Slide Deck Room Client needs your password to let this Mac open the files the preview room sends.",
                _ => "Slide Deck Room Client needs your password to share the decks folder with the preview room.",
            };
            // Str makes AppleScript string literals, and quoted form of then quotes each path for
            // the shell, so spaces and quotes in paths reach bash as single arguments.
            var command = $"do shell script \"/bin/bash \" & quoted form of {Str(scriptPath)} & \" \" & quoted form of {Str(reqPath)} "
                + $"with administrator privileges with prompt {Str(prompt)}";
            var (code, stdout, stderr) = await MacSystem.RunAsync("/usr/bin/osascript", new[] { "-e", command });
            if (code != 0)
            {
                // The code reads -128 in osascript's error text as the password prompt being
                // cancelled, before the script has run anything.
                if (stderr.Contains("-128"))
                    return new SetupResult { Cancelled = true, Error = "The password prompt was cancelled, so nothing was changed." };
                return new SetupResult { Error = "Setup couldn't run: " + stderr.Trim() };
            }
            // A zero exit only means the script ran. Whether its steps succeeded is decided by the
            // parsed output.
            return Parse(stdout);
        }
        finally
        {
            // The script already removes the request file after reading it, so this delete covers
            // runs where the script never started. Deleting a missing file does not throw.
            try { File.Delete(reqPath); } catch { }
            try { File.Delete(scriptPath); } catch { }
        }
    }

    /// <summary>
    /// Backslashes are escaped before quotes so the added escapes aren't doubled: a\b"c becomes
    /// "a\\b\"c".
    /// </summary>
    internal static string Str(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    private static SetupResult Parse(string output)
    {
        var result = new SetupResult();
        var reported = false;
        // Splitting on both characters leaves empty entries between CR and LF. These match neither
        // prefix and are skipped.
        foreach (var line in output.Split('\r', '\n'))
        {
            var parts = line.Trim().Split('|');
            if (parts[0] == "STEP" && parts.Length >= 4)
            {
                result.Steps.Add(new SetupStep
                {
                    Ok = parts[1] == "1",
                    Name = parts[2],
                    Detail = string.Join("|", parts.Skip(3)),
                });
            }
            else if (parts[0] == "RESULT" && parts.Length >= 3)
            {
                reported = true;
                result.Ok = parts[1] == "1";
                result.CreatedUser = parts[2] == "1";
            }
        }
        // Output without a RESULT line is an error even if steps were listed. A failed result
        // takes its error from the last failing step, or from the fallback text when no step
        // failed.
        if (!reported)
            result.Error = "Setup finished without reporting a result.";
        else if (!result.Ok)
            result.Error = result.Steps.LastOrDefault(s => !s.Ok)?.Detail ?? "Setup didn't finish.";
        return result;
    }
}
