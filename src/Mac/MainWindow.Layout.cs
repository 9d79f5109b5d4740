/*
 * Builds the whole window in code: the setup form, the tabbed ready view and a busy overlay all
 * sit as siblings in one Panel, each starting hidden, so only IsVisible needs switching to change
 * faces. Every control that other code must reach is kept in a field and registered under its
 * field name in one NameScope that is attached to the window.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace SlideDeckRoomClient.Mac;

/// <summary>
/// The Slide Deck Room Client window. Two faces: the shared-folder setup while
/// there is no setup, and the status panel (pairing code, decks, updates) once
/// there is.
/// </summary>
public partial class MainWindow : Window
{
    // ---------- setup face ----------
    internal ScrollViewer SetupPanel;
    internal TextBox SetupRoomName;
    internal ComboBox SetupRole;
    internal TextBox SetupFolder;
    internal TextBox SetupShare;
    internal TextBlock SharePreview;
    internal TextBox SetupAccount;
    internal TextBox SetupPassword;
    internal TextBox SetupPassword2;
    internal TextBlock SetupError;
    internal ItemsControl StepList;
    internal Button SetupCancel;
    internal Button SetupRun;

    // ---------- ready face ----------
    internal DockPanel ReadyPanel;
    internal Border ReadyPill;
    internal TextBlock ReadyPillText;
    internal TextBlock HeaderPowerPoint;
    internal TextBlock BigRoomName;
    internal TextBlock RoleText;
    internal TextBlock SharePathText;
    internal TabControl ReadyTabs;
    internal TextBlock DeckCountText;
    internal Button RemoveDeckButton;
    internal Button MarkUsedButton;
    internal Button OpenDeckButton;
    internal Border PermissionBanner;
    internal ListBox DeckFiles;
    internal TextBlock NoDecksText;
    internal TabItem UsedTab;
    internal Button ReturnDeckButton;
    internal Button OpenUsedButton;
    internal TextBlock UsedCountText;
    internal ListBox UsedFiles;
    internal TextBlock NoUsedText;
    internal TextBlock NoActivityText;
    internal ListBox ActivityList;
    internal TextBox RoomNameBox;
    internal TextBlock NameSavedText;
    internal ComboBox RoleBox;
    internal TextBlock PairCodeText;
    internal ItemsControl StatusList;
    internal Image DesktopPreview;
    internal TextBlock DesktopNone;
    internal TextBlock DesktopStatus;
    internal Button FixPermissionsButton;
    internal Button SetDesktopButton;
    internal Button RestoreDesktopButton;
    internal CheckBox MuteBox;
    internal CheckBox StartupBox;
    internal TextBlock UpdateStatus;
    internal TextBlock UpdateNotes;
    internal Button UpdateNowButton;
    internal Button CheckUpdatesButton;
    internal CheckBox AutoUpdateBox;
    internal TextBlock VersionText;

    // ---------- busy overlay ----------
    internal Panel BusyOverlay;
    internal TextBlock BusyText;

    /// <summary>
    /// Sets the control's Name, registers it in the scope and returns it so creation, naming and
    /// field assignment fit in one expression; passing nameof of a distinct field keeps each
    /// registered name distinct.
    /// </summary>
    private static T Named<T>(NameScope scope, T control, string name) where T : StyledElement
    {
        control.Name = name;
        scope.Register(name, control);
        return control;
    }

    /// <summary>
    /// Looks the key up through the window's resources and gives null when it is absent or not a
    /// brush, so the property it feeds is left unset.
    /// </summary>
    private IBrush? ResourceBrush(string key) => this.FindResource(key) as IBrush;

    /// <summary>
    /// BusyOverlay is added last to the root Panel so it draws over both faces and blocks their
    /// input, and the scope is completed only after every control has been registered.
    /// </summary>
    private void InitializeComponent()
    {
        var scope = new NameScope();

        Title = "Slide Deck Room Client";
        Width = 820;
        Height = 780;
        MinWidth = 640;
        MinHeight = 560;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://SlideDeckRoomClient/Assets/icon.png")));

        // ---------- setup face ----------

        SetupRoomName = Named(scope, new TextBox { MaxLength = 40, FontSize = 15 }, nameof(SetupRoomName));
        SetupRole = Named(scope, new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new ComboBoxItem { Content = "Main machine" },
                new ComboBoxItem { Content = "Backup machine" },
            },
            SelectedIndex = 0,
        }, nameof(SetupRole));

        var chooseFolder = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "Choose…",
            Margin = new Thickness(8, 0, 0, 0),
        };
        chooseFolder.Click += BrowseFolder_Click;
        SetupFolder = Named(scope, new TextBox(), nameof(SetupFolder));

        SetupShare = Named(scope, new TextBox { MaxLength = 40 }, nameof(SetupShare));
        SharePreview = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            Margin = new Thickness(0, 4, 0, 0),
        }, nameof(SharePreview));

        SetupAccount = Named(scope, new TextBox { MaxLength = 20 }, nameof(SetupAccount));
        SetupPassword = Named(scope, new TextBox { PasswordChar = '•' }, nameof(SetupPassword));
        SetupPassword2 = Named(scope, new TextBox { PasswordChar = '•' }, nameof(SetupPassword2));

        SetupError = Named(scope, new TextBlock
        {
            Foreground = ResourceBrush("DangerBrush"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
            IsVisible = false,
        }, nameof(SetupError));

        StepList = Named(scope, new ItemsControl
        {
            Margin = new Thickness(0, 12, 0, 0),
            ItemTemplate = StepRowTemplate(),
        }, nameof(StepList));

        SetupCancel = Named(scope, new Button { Content = "Cancel", IsVisible = false }, nameof(SetupCancel));
        SetupCancel.Click += SetupCancel_Click;
        SetupRun = Named(scope, new Button
        {
            Content = "Set up room",
            Classes = { "primary" },
            Padding = new Thickness(22, 9),
        }, nameof(SetupRun));
        SetupRun.Click += SetupRun_Click;

        SetupPanel = Named(scope, new ScrollViewer
        {
            IsVisible = false,
            Content = new StackPanel
            {
                Margin = new Thickness(32, 28),
                Children =
                {
                    new TextBlock { Text = "Set up this room", Classes = { "heading" }, FontSize = 24 },
                    new TextBlock
                    {
                        Classes = { "muted" },
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 6, 0, 0),
                        FontSize = 13,
                        Text = "This shares a decks folder on this Mac so the preview room can send presentations to it. macOS will ask for an administrator password once.",
                    },
                    new Border
                    {
                        Classes = { "card" },
                        Margin = new Thickness(0, 20, 0, 0),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Text = "Room name", Classes = { "label" }, Margin = new Thickness(0, 0, 0, 4) },
                                SetupRoomName,
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    Text = "e.g. Main Hall, Breakout 2. Shown in the preview room and on this Mac.",
                                    Margin = new Thickness(0, 4, 0, 0),
                                },
                                new TextBlock { Text = "This machine is the room's", Classes = { "label" } },
                                SetupRole,
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 4, 0, 0),
                                    Text = "If the room has a backup machine, set it up with exactly the same room name and choose Backup machine. The preview room pairs them and sends every deck to both.",
                                },
                                new TextBlock { Text = "Decks folder", Classes = { "label" } },
                                new DockPanel { Children = { chooseFolder, SetupFolder } },
                                new TextBlock { Text = "Share name", Classes = { "label" } },
                                SetupShare,
                                SharePreview,
                            },
                        },
                    },
                    new Border
                    {
                        Classes = { "card" },
                        Margin = new Thickness(0, 12, 0, 0),
                        Child = new StackPanel
                        {
                            Children =
                            {
                                new TextBlock { Text = "Network account", FontWeight = FontWeight.SemiBold, FontSize = 14 },
                                new TextBlock
                                {
                                    Classes = { "muted" },
                                    TextWrapping = TextWrapping.Wrap,
                                    Margin = new Thickness(0, 4, 0, 0),
                                    Text = "Use the same account name and password as in the preview room app's Event settings. A hidden sharing-only account is created on this Mac if it doesn't exist (it can't be used to log in).",
                                },
                                new TextBlock { Text = "Account name", Classes = { "label" } },
                                SetupAccount,
                                new Grid
                                {
                                    ColumnDefinitions = new ColumnDefinitions("*,12,*"),
                                    Children =
                                    {
                                        new StackPanel
                                        {
                                            Children =
                                            {
                                                new TextBlock { Text = "Password", Classes = { "label" } },
                                                SetupPassword,
                                            },
                                        },
                                        new StackPanel
                                        {
                                            [Grid.ColumnProperty] = 2,
                                            Children =
                                            {
                                                new TextBlock { Text = "Confirm password", Classes = { "label" } },
                                                SetupPassword2,
                                            },
                                        },
                                    },
                                },
                            },
                        },
                    },
                    SetupError,
                    StepList,
                    new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Spacing = 8,
                        Margin = new Thickness(0, 16, 0, 0),
                        Children = { SetupCancel, SetupRun },
                    },
                },
            },
        }, nameof(SetupPanel));

        // ---------- ready face: header ----------

        ReadyPillText = Named(scope, new TextBlock
        {
            Text = "READY",
            Foreground = new ImmutableSolidColorBrush(0xFFFFFFFF),
            FontWeight = FontWeight.Bold,
            FontSize = 11,
        }, nameof(ReadyPillText));
        ReadyPill = Named(scope, new Border
        {
            Classes = { "pill" },
            Background = ResourceBrush("SuccessBrush"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Child = ReadyPillText,
        }, nameof(ReadyPill));
        HeaderPowerPoint = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            TextAlignment = TextAlignment.Right,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 260,
        }, nameof(HeaderPowerPoint));

        BigRoomName = Named(scope, new TextBlock
        {
            FontSize = 30,
            FontWeight = FontWeight.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, nameof(BigRoomName));
        RoleText = Named(scope, new TextBlock
        {
            Foreground = ResourceBrush("AccentBrush"),
            FontSize = 13,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 2, 0, 0),
        }, nameof(RoleText));
        SharePathText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            FontSize = 13,
            Margin = new Thickness(0, 2, 16, 0),
            TextWrapping = TextWrapping.Wrap,
        }, nameof(SharePathText));

        var header = new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Background = ResourceBrush("PanelBrush"),
            BorderBrush = ResourceBrush("BorderBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new DockPanel
            {
                Margin = new Thickness(24, 16),
                Children =
                {
                    new StackPanel
                    {
                        [DockPanel.DockProperty] = Dock.Right,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { ReadyPill, HeaderPowerPoint },
                    },
                    new StackPanel
                    {
                        Children = { BigRoomName, RoleText, SharePathText },
                    },
                },
            },
        };

        // ---------- Decks tab ----------

        DeckCountText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            [DockPanel.DockProperty] = Dock.Bottom,
            Margin = new Thickness(0),
        }, nameof(DeckCountText));

        var refreshList = new Button
        {
            Content = "Refresh list",
            [ToolTip.TipProperty] = "Compare this folder with the room's other machine and ask the preview room to check this room and put back anything missing.",
        };
        refreshList.Click += RefreshList_Click;

        var addDeck = new Button
        {
            Content = "Add deck…",
            [ToolTip.TipProperty] = "Copy a presentation into this room's decks folder. It's added to the preview room's list, tagged Added in room. You can also drag files onto the list.",
        };
        addDeck.Click += AddDeck_Click;

        RemoveDeckButton = Named(scope, new Button
        {
            Content = "Remove…",
            [ToolTip.TipProperty] = "Take the selected decks off this machine. They're moved to the _removed folder, not deleted.",
        }, nameof(RemoveDeckButton));
        RemoveDeckButton.Click += RemoveDeck_Click;

        MarkUsedButton = Named(scope, new Button
        {
            Content = "Mark as used",
            [ToolTip.TipProperty] = "Move the selected decks to the Used decks tab. The files stay in the folder.",
        }, nameof(MarkUsedButton));
        MarkUsedButton.Click += MarkUsed_Click;

        OpenDeckButton = Named(scope, new Button { Content = "Open" }, nameof(OpenDeckButton));
        OpenDeckButton.Click += OpenDeck_Click;

        var openFolder = new Button { Content = "Open decks folder" };
        openFolder.Click += OpenFolder_Click;

        var bannerFix = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "Fix permissions",
            Classes = { "primary" },
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        bannerFix.Click += FixPermissions_Click;

        PermissionBanner = Named(scope, new Border
        {
            [DockPanel.DockProperty] = Dock.Top,
            Background = new ImmutableSolidColorBrush(0xFF2A2416),
            BorderBrush = new ImmutableSolidColorBrush(0xFF5C4A20),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 10),
            Margin = new Thickness(0, 0, 0, 10),
            IsVisible = false,
            Child = new DockPanel
            {
                Children =
                {
                    bannerFix,
                    new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center,
                        Text = "This Mac can't open the files the preview room sends: macOS gives them to the sharing account only. Deck notes, PowerPoint and the desktop image need this fixed. Click Fix permissions and enter your Mac password once.",
                    },
                },
            },
        }, nameof(PermissionBanner));

        DeckFiles = Named(scope, new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            SelectionMode = SelectionMode.Multiple,
            [DragDrop.AllowDropProperty] = true,
            ItemTemplate = DeckRowTemplate(),
        }, nameof(DeckFiles));
        DeckFiles.DoubleTapped += DeckFiles_DoubleTapped;
        DeckFiles.SelectionChanged += DeckFiles_SelectionChanged;

        NoDecksText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 10),
            IsVisible = false,
            Text = "No decks here yet. Decks sent from the preview room will appear in this list as they arrive.",
        }, nameof(NoDecksText));

        var decksTab = new TabItem
        {
            Header = "Decks",
            Content = new DockPanel
            {
                Margin = new Thickness(12, 10, 12, 16),
                Children =
                {
                    new DockPanel
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 0, 0, 10),
                        Children =
                        {
                            DeckCountText,
                            new WrapPanel
                            {
                                [DockPanel.DockProperty] = Dock.Top,
                                Orientation = Orientation.Horizontal,
                                HorizontalAlignment = HorizontalAlignment.Left,
                                Styles =
                                {
                                    new Style(x => x.OfType<WrapPanel>().Child().OfType<Button>())
                                    {
                                        Setters = { new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 8)) },
                                    },
                                },
                                Children = { refreshList, addDeck, RemoveDeckButton, MarkUsedButton, OpenDeckButton, openFolder },
                            },
                        },
                    },
                    PermissionBanner,
                    new Panel { Children = { DeckFiles, NoDecksText } },
                },
            },
        };

        // ---------- Used decks tab ----------

        ReturnDeckButton = Named(scope, new Button
        {
            Content = "Return to decks",
            Classes = { "primary" },
        }, nameof(ReturnDeckButton));
        ReturnDeckButton.Click += ReturnDeck_Click;

        OpenUsedButton = Named(scope, new Button { Content = "Open" }, nameof(OpenUsedButton));
        OpenUsedButton.Click += OpenUsed_Click;

        UsedCountText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        }, nameof(UsedCountText));

        UsedFiles = Named(scope, new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            SelectionMode = SelectionMode.Multiple,
            ItemTemplate = UsedRowTemplate(),
        }, nameof(UsedFiles));
        UsedFiles.DoubleTapped += UsedFiles_DoubleTapped;
        UsedFiles.SelectionChanged += UsedFiles_SelectionChanged;

        NoUsedText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            FontSize = 14,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(4, 10),
            IsVisible = false,
            Text = "No used decks. On the Decks tab, select a deck once it has been presented and click Mark as used. It moves here, and you can return it to the Decks list at any time.",
        }, nameof(NoUsedText));

        UsedTab = Named(scope, new TabItem
        {
            Header = "Used decks",
            Content = new DockPanel
            {
                Margin = new Thickness(12, 10, 12, 16),
                Children =
                {
                    new DockPanel
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Margin = new Thickness(0, 0, 0, 10),
                        Children =
                        {
                            new StackPanel
                            {
                                [DockPanel.DockProperty] = Dock.Right,
                                Orientation = Orientation.Horizontal,
                                Spacing = 8,
                                Children = { ReturnDeckButton, OpenUsedButton },
                            },
                            UsedCountText,
                        },
                    },
                    new Panel { Children = { UsedFiles, NoUsedText } },
                },
            },
        }, nameof(UsedTab));

        // ---------- Activity tab ----------

        NoActivityText = Named(scope, new TextBlock
        {
            [DockPanel.DockProperty] = Dock.Top,
            Classes = { "muted" },
            Text = "Nothing yet. Activity appears here as the preview room sends decks.",
            TextWrapping = TextWrapping.Wrap,
        }, nameof(NoActivityText));

        ActivityList = Named(scope, new ListBox
        {
            Background = new ImmutableSolidColorBrush(0x00FFFFFF),
            ItemTemplate = ActivityRowTemplate(),
        }, nameof(ActivityList));

        var activityTab = new TabItem
        {
            Header = "Activity",
            Content = new DockPanel
            {
                Margin = new Thickness(12, 10, 12, 16),
                Children =
                {
                    new TextBlock
                    {
                        [DockPanel.DockProperty] = Dock.Top,
                        Classes = { "muted" },
                        FontSize = 13,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 0, 0, 10),
                        Text = "Decks arriving, changing and being removed in this room's decks folder, newest first.",
                    },
                    NoActivityText,
                    ActivityList,
                },
            },
        };

        // ---------- Settings & info tab ----------

        var saveName = new Button
        {
            [DockPanel.DockProperty] = Dock.Right,
            Content = "Save",
            Margin = new Thickness(8, 0, 0, 0),
        };
        saveName.Click += SaveName_Click;

        RoomNameBox = Named(scope, new TextBox { MaxLength = 40, FontSize = 15 }, nameof(RoomNameBox));
        RoomNameBox.KeyDown += RoomNameBox_KeyDown;

        NameSavedText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            Margin = new Thickness(0, 4, 0, 0),
            TextWrapping = TextWrapping.Wrap,
            Text = "Renaming updates the preview room automatically.",
        }, nameof(NameSavedText));

        RoleBox = Named(scope, new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                new ComboBoxItem { Content = "Main machine" },
                new ComboBoxItem { Content = "Backup machine" },
            },
        }, nameof(RoleBox));
        RoleBox.SelectionChanged += RoleBox_SelectionChanged;

        PairCodeText = Named(scope, new TextBlock
        {
            FontSize = 22,
            FontWeight = FontWeight.Bold,
            FontFamily = new FontFamily("Menlo,Monaco,monospace"),
        }, nameof(PairCodeText));

        StatusList = Named(scope, new ItemsControl { ItemTemplate = StatusRowTemplate() }, nameof(StatusList));

        DesktopPreview = Named(scope, new Image { Stretch = Stretch.UniformToFill }, nameof(DesktopPreview));
        DesktopNone = Named(scope, new TextBlock
        {
            Text = "None yet",
            Classes = { "muted" },
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        }, nameof(DesktopNone));
        DesktopStatus = Named(scope, new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Classes = { "muted" },
            FontSize = 13,
        }, nameof(DesktopStatus));

        FixPermissionsButton = Named(scope, new Button
        {
            Content = "Fix permissions",
            Classes = { "primary" },
            Margin = new Thickness(0, 10, 0, 0),
            IsVisible = false,
        }, nameof(FixPermissionsButton));
        FixPermissionsButton.Click += FixPermissions_Click;

        SetDesktopButton = Named(scope, new Button
        {
            Content = "Set as desktop",
            Classes = { "primary" },
            Margin = new Thickness(0, 10, 0, 0),
        }, nameof(SetDesktopButton));
        SetDesktopButton.Click += SetDesktop_Click;

        RestoreDesktopButton = Named(scope, new Button
        {
            Content = "Restore previous desktop",
            Classes = { "subtle" },
            Margin = new Thickness(-8, 6, 0, 0),
        }, nameof(RestoreDesktopButton));
        RestoreDesktopButton.Click += RestoreDesktop_Click;

        MuteBox = Named(scope, new CheckBox { Content = "Mute notifications when decks arrive" }, nameof(MuteBox));
        MuteBox.Click += Options_Click;
        StartupBox = Named(scope, new CheckBox { Content = "Open at login (in the menu bar)" }, nameof(StartupBox));
        StartupBox.Click += Options_Click;

        UpdateStatus = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 0),
        }, nameof(UpdateStatus));
        UpdateNotes = Named(scope, new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0),
            FontSize = 13,
            IsVisible = false,
        }, nameof(UpdateNotes));

        UpdateNowButton = Named(scope, new Button
        {
            Content = "Update now",
            Classes = { "primary" },
            IsVisible = false,
        }, nameof(UpdateNowButton));
        UpdateNowButton.Click += UpdateNow_Click;

        CheckUpdatesButton = Named(scope, new Button { Content = "Check for updates" }, nameof(CheckUpdatesButton));
        CheckUpdatesButton.Click += CheckUpdates_Click;

        AutoUpdateBox = Named(scope, new CheckBox
        {
            Content = "Check for updates automatically (shown here only, never pops up)",
            Margin = new Thickness(0, 12, 0, 0),
        }, nameof(AutoUpdateBox));
        AutoUpdateBox.Click += Options_Click;

        var rerun = new Button { Content = "Re-run setup" };
        rerun.Click += Rerun_Click;
        var remove = new Button { Content = "Remove setup", Classes = { "danger" } };
        remove.Click += Remove_Click;

        VersionText = Named(scope, new TextBlock
        {
            Classes = { "muted" },
            Margin = new Thickness(0, 12, 0, 0),
        }, nameof(VersionText));

        var settingsTab = new TabItem
        {
            Header = "Settings & info",
            Content = new ScrollViewer
            {
                Content = new StackPanel
                {
                    Margin = new Thickness(12, 12, 12, 24),
                    Children =
                    {
                        new Border
                        {
                            Classes = { "card" },
                            Child = new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Text = "Room name", Classes = { "label" }, Margin = new Thickness(0, 0, 0, 4) },
                                    new DockPanel { Children = { saveName, RoomNameBox } },
                                    NameSavedText,
                                    new TextBlock { Text = "This machine is the room's", Classes = { "label" } },
                                    RoleBox,
                                    new TextBlock
                                    {
                                        Classes = { "muted" },
                                        TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(0, 4, 0, 0),
                                        Text = "Main and backup machines use the same room name. The preview room sends every deck to both. After changing this, use Find rooms in the preview room to pair it again.",
                                    },
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Margin = new Thickness(0, 16, 0, 0),
                                        Spacing = 12,
                                        Children =
                                        {
                                            new TextBlock
                                            {
                                                Text = "Pairing code",
                                                Classes = { "muted" },
                                                FontSize = 13,
                                                VerticalAlignment = VerticalAlignment.Center,
                                            },
                                            PairCodeText,
                                        },
                                    },
                                    new TextBlock
                                    {
                                        Classes = { "muted" },
                                        TextWrapping = TextWrapping.Wrap,
                                        Margin = new Thickness(0, 4, 0, 0),
                                        Text = "Check this code matches the one shown in the preview room when adding this room.",
                                    },
                                },
                            },
                        },
                        new Border
                        {
                            Classes = { "card" },
                            Margin = new Thickness(0, 12, 0, 0),
                            Child = new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock
                                    {
                                        Text = "Status",
                                        FontWeight = FontWeight.SemiBold,
                                        FontSize = 14,
                                        Margin = new Thickness(0, 0, 0, 8),
                                    },
                                    StatusList,
                                },
                            },
                        },
                        new Border
                        {
                            Classes = { "card" },
                            Margin = new Thickness(0, 12, 0, 0),
                            Child = new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Text = "Event desktop image", FontWeight = FontWeight.SemiBold, FontSize = 14 },
                                    new DockPanel
                                    {
                                        Margin = new Thickness(0, 10, 0, 0),
                                        Children =
                                        {
                                            new Border
                                            {
                                                [DockPanel.DockProperty] = Dock.Left,
                                                Width = 240,
                                                Height = 135,
                                                Background = new ImmutableSolidColorBrush(0xFF000000),
                                                BorderBrush = ResourceBrush("BorderBrush"),
                                                BorderThickness = new Thickness(1),
                                                Margin = new Thickness(0, 0, 14, 0),
                                                Child = new Panel { Children = { DesktopPreview, DesktopNone } },
                                            },
                                            new StackPanel
                                            {
                                                VerticalAlignment = VerticalAlignment.Top,
                                                Children = { DesktopStatus, FixPermissionsButton, SetDesktopButton, RestoreDesktopButton },
                                            },
                                        },
                                    },
                                },
                            },
                        },
                        new Border
                        {
                            Classes = { "card" },
                            Margin = new Thickness(0, 12, 0, 0),
                            Child = new StackPanel
                            {
                                Spacing = 10,
                                Children = { MuteBox, StartupBox },
                            },
                        },
                        new Border
                        {
                            Classes = { "card" },
                            Margin = new Thickness(0, 12, 0, 0),
                            Child = new StackPanel
                            {
                                Children =
                                {
                                    new TextBlock { Text = "Updates", FontWeight = FontWeight.SemiBold },
                                    UpdateStatus,
                                    UpdateNotes,
                                    new StackPanel
                                    {
                                        Orientation = Orientation.Horizontal,
                                        Spacing = 8,
                                        Margin = new Thickness(0, 12, 0, 0),
                                        Children = { UpdateNowButton, CheckUpdatesButton },
                                    },
                                    AutoUpdateBox,
                                },
                            },
                        },
                        new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            Spacing = 8,
                            Margin = new Thickness(0, 16, 0, 0),
                            Children = { rerun, remove },
                        },
                        new TextBlock
                        {
                            Classes = { "muted" },
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 12, 0, 0),
                            Text = "Closing this window keeps the Room Client running in the menu bar. Remove setup at the end of the show stops sharing the folder; your decks stay where they are.",
                        },
                        VersionText,
                    },
                },
            },
        };

        ReadyTabs = Named(scope, new TabControl
        {
            Margin = new Thickness(12, 4, 12, 0),
            Items = { decksTab, UsedTab, activityTab, settingsTab },
        }, nameof(ReadyTabs));

        ReadyPanel = Named(scope, new DockPanel
        {
            IsVisible = false,
            Children = { header, ReadyTabs },
        }, nameof(ReadyPanel));

        // ---------- busy overlay ----------

        BusyText = Named(scope, new TextBlock
        {
            Text = "Working…",
            FontSize = 15,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, nameof(BusyText));

        BusyOverlay = Named(scope, new Panel
        {
            Background = new ImmutableSolidColorBrush(0xB0000000),
            IsVisible = false,
            Children =
            {
                new Border
                {
                    Classes = { "card" },
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Padding = new Thickness(28, 20),
                    Child = new StackPanel
                    {
                        Children =
                        {
                            BusyText,
                            new ProgressBar
                            {
                                IsIndeterminate = true,
                                Width = 220,
                                Margin = new Thickness(0, 14, 0, 0),
                            },
                        },
                    },
                },
            },
        }, nameof(BusyOverlay));

        Content = new Panel { Children = { SetupPanel, ReadyPanel, BusyOverlay } };

        NameScope.SetNameScope(this, scope);
        scope.Complete();
    }
}
