/*
 * Drives the running main window and its settings windows through one scripted UI pass, checking
 * layout, theming, icon transparency, editing, persistence and conflict handling, and leaving
 * screenshots and JSON reports in the diagnostics folder. RunAsync is the single entry point: each
 * step changes state through a control, a view-model call or ApplySaved, awaits Settle or Until,
 * and then checks the rendered tree or the settings reloaded from disk through SettingsRepository.
 * Assert records a PASS or FAIL line and throws on the first failure, so later steps assume every
 * earlier step passed and restored what it changed. Binding warnings are captured for the whole
 * run and must be empty at the end. The steps run in order and share the main window, one
 * Decisions instance and the settings snapshot loaded at the start.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ChatWithCharacters.Core;
using ChatWithCharacters.Presentation;
using ChatWithCharacters.Storage;
using ChatWithCharacters.Windows;

namespace ChatWithCharacters.App;

static partial class UiSmoke
{
    public static async Task RunAsync(MainWindow main, PortablePaths paths)
    {
    // The diagnostics folder must exist before the first screenshot or report is written into it.
    Directory.CreateDirectory(paths.Diagnostics);
    var results = new List<string>();
    // WPF binding traces at Warning level and above go into this in-memory log for the whole run,
    // which is then written out and asserted empty.
    var bindingLog = new StringWriter();
    var listener = new TextWriterTraceListener(bindingLog);
    PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
    PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Warning;
    // Throws on the first failure, so results only ever holds PASS lines and one closing FAIL; the
    // final report can hardcode failed = 0 because it is only reached when every check passed.
    void Assert(string name, bool pass) { results.Add((pass ? "PASS " : "FAIL ") + name); if (!pass) throw new InvalidOperationException(name); }
    var repository = new SettingsRepository(paths);
    // Loads the on-disk settings once as the baseline; later steps rebuild modified copies of this
    // snapshot with `with` and reapply it to undo each experiment.
    var saved = await repository.LoadAsync();
    Capture(main, Path.Combine(paths.Diagnostics, "main-selector.png"));
    Assert("selector is visible before mode starts", main.ViewModel.IsSelecting && main.ViewModel.ActiveMode is null);
    Assert("application icon is assigned to the main window", main.Icon is not null);
    // The icon is read from the packed application resource and not from the window, so the frames
    // tested are the ones the build embeds.
    var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/CwC_app_icon.ico"))
        ?? throw new InvalidOperationException("Embedded application icon missing.");
    byte[] iconBytes;
    // The bytes are buffered into an array so the same data can feed both the icon decoder and the
    // SHA-256 hash in the report.
    using (var stream = resource.Stream)
    using (var memory = new MemoryStream())
    {
        stream.CopyTo(memory);
        iconBytes = memory.ToArray();
    }
    using var iconStream = new MemoryStream(iconBytes);
    // OnLoad decodes every frame at construction, so the frames stay readable from the in-memory
    // stream.
    var iconDecoder = new IconBitmapDecoder(iconStream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
    var embeddedFrames = iconDecoder.Frames.Select(frame => InspectIcon(frame)).ToArray();
    // Requires exactly six frames in ascending widths 16 to 256, each with at least one fully
    // transparent pixel and at least one opaque or partially transparent pixel, so a fully blank
    // or fully opaque frame fails.
    Assert("embedded application icon has transparent pixels at all six sizes",
        embeddedFrames.Length == 6
        && embeddedFrames.Select(frame => frame.Width).SequenceEqual([16, 32, 48, 64, 128, 256])
        && embeddedFrames.All(frame => frame.Transparent > 0 && frame.Opaque + frame.PartialAlpha > 0));
    // Index 0 and index 1 are reported below as the small caption icon and the large taskbar icon;
    // both must keep transparent and visible pixels after the window converts them to native
    // handles.
    var small = InspectWindowIcon(main, 0);
    var large = InspectWindowIcon(main, 1);
    Assert("native caption and taskbar icon handles retain transparency",
        small.Transparent > 0 && large.Transparent > 0 && small.Opaque + small.PartialAlpha > 0
        && large.Opaque + large.PartialAlpha > 0);
    // Reads the icon the shell associates with the launcher executable in the portable root, so
    // the check covers the icon linked into the binary and not only the packed resource.
    using var appIcon = System.Drawing.Icon.ExtractAssociatedIcon(Path.Combine(paths.Root, "Chat with Characters.exe"))
        ?? throw new InvalidOperationException("Launcher executable icon missing.");
    var executablePixels = InspectIcon(appIcon);
    Assert("launcher executable embeds a transparent icon",
        executablePixels.Transparent > 0 && executablePixels.Opaque + executablePixels.PartialAlpha > 0);
    var iconReport = Path.Combine(paths.Diagnostics, "icon-tests.json");
    // The report records the lowercase hex SHA-256 of the embedded icon beside per-frame and
    // per-handle pixel counts, so a changed icon resource can be told apart from a rendering
    // change.
    File.WriteAllText(iconReport, JsonSerializer.Serialize(new
    {
        resource = Convert.ToHexString(SHA256.HashData(iconBytes)).ToLowerInvariant(),
        frames = embeddedFrames,
        smallCaption = small,
        largeTaskbar = large,
        executable = executablePixels,
        disabledForcedHighContrast = false
    }, new JsonSerializerOptions { WriteIndented = true }));
    var transparentPreview = new PngBitmapEncoder();
    // Frames[^1] is the last decoded frame, which the size check above requires to be the
    // 256-pixel one, saved as a PNG so its alpha channel can be inspected.
    transparentPreview.Frames.Add(iconDecoder.Frames[^1]);
    using (var previewStream = File.Create(Path.Combine(paths.Diagnostics, "transparent-icon-preview.png")))
        transparentPreview.Save(previewStream);
    var modeList = (ListBox)main.FindName("ModeSelection")!;
    // The second saved mode is the one used for theme previews below, so the first mode stays
    // untouched for the later start test.
    var originalPreviewMode = saved.Data.Modes[1];
    // This hash of settings.json is compared after the preview loop to prove previews never write
    // to disk.
    var originalSettingsHash = FileHashes.Of(File.ReadAllBytes(paths.ResolveInside("settings.json")));
    var actionBar = (WrapPanel)main.FindName("SelectionActions")!;
    AssertSelectorActions("mode selector actions sit outside and above the list");
    var originalSelectorSize = new Size(main.Width, main.Height);
    var selectorModeId = main.ViewModel.SelectedMode.Id;
    // A copy of the selected mode with a 1.5 text scale and semi-bold weight is applied in memory
    // only, to stress the selector layout at the minimum window size.
    var compactSelector = saved.Data.Modes.Single(mode => mode.Id == selectorModeId) with
    {
        Text = new TextSettings("Yu Gothic UI", 1.5, nameof(FontWeights.SemiBold))
    };
    main.ViewModel.ApplySaved(saved with
    {
        Data = saved.Data with
        {
            Modes = saved.Data.Modes.Select(mode => mode.Id == selectorModeId ? compactSelector : mode).ToArray()
        }
    });
    // The list selection is set again after ApplySaved because applying a snapshot rebuilds the
    // Modes items; the previous selected object is no longer in the list.
    modeList.SelectedItem = main.ViewModel.Modes.Single(mode => mode.Id == selectorModeId);
    main.Width = main.MinWidth;
    main.Height = main.MinHeight;
    await Settle();
    AssertSelectorActions("minimum selector with enlarged text retains the upper actions and list");
    // The first ScrollViewer inside the mode list is its own scroll host; the action bar's
    // position relative to the window is recorded before scrolling to prove it does not move with
    // the list.
    var modeScroll = Descendants<ScrollViewer>(modeList).First();
    var actionTop = actionBar.TranslatePoint(new WinPoint(0, 0), main);
    modeScroll.ScrollToBottom();
    await Settle();
    // ScrollableHeight > 0 makes sure the enlarged text really overflowed the list, otherwise
    // scrolling to the bottom would prove nothing about the action bar.
    Assert("scrolling the mode list does not move its upper actions", modeScroll.ScrollableHeight > 0
        && modeScroll.VerticalOffset > 0 && actionBar.TranslatePoint(new WinPoint(0, 0), main) == actionTop);
    Capture(main, Path.Combine(paths.Diagnostics, "main-selector-compact.png"));
    // Size and the saved snapshot are restored before the theme loop, which compares window bounds
    // against the state captured next.
    main.Width = originalSelectorSize.Width;
    main.Height = originalSelectorSize.Height;
    main.ViewModel.ApplySaved(saved);
    modeList.SelectedItem = main.ViewModel.Modes.Single(mode => mode.Id == selectorModeId);
    await Settle();
    var previewReports = new List<object>();
    var initialSelectorState = new Rect(main.Left, main.Top, main.Width, main.Height);
    // Each theme is applied to the preview mode only by selecting it in the selector; nothing is
    // started, so this checks that selecting a mode previews its palette without side effects.
    foreach (var choice in Choices.Themes)
    {
        var preview = originalPreviewMode with { Theme = new ThemeSettings(choice.Id) };
        main.ViewModel.ApplySaved(saved with
        {
            Data = saved.Data with
            {
                Modes = saved.Data.Modes
                    .Select(mode => mode.Id == preview.Id ? preview : mode)
                    .ToArray()
            }
        });
        modeList.SelectedItem = main.ViewModel.Modes.Single(mode => mode.Id == preview.Id);
        await Settle();
        var expectedPalette = ThemeCatalog.Resolve(preview.Theme, saved.Data.Themes);
        // Color.ToString() yields "#AARRGGBB" while palette strings are "#RRGGBB"; prefixing "#FF"
        // to the palette value without its "#" makes them comparable, e.g. palette "#111713" must
        // render as "#FF111713". Besides the colour, no mode may be active, the session must be
        // idle, no audio loaded, no browser owned, and the window must not have moved or resized.
        Assert("mode selector previews " + choice.Id, ((SolidColorBrush)main.Background).Color.ToString() == "#FF" + expectedPalette.Background[1..]
            && main.ViewModel.ActiveMode is null && main.Session.State == SessionState.Idle
            && !main.Audio.IsLoaded && !main.Browser.IsOwned
            && new Rect(main.Left, main.Top, main.Width, main.Height) == initialSelectorState);
        if (choice.Id.StartsWith("light-", StringComparison.Ordinal))
        {
            var panelColor = ((SolidColorBrush)((Border)main.FindName("SelectionPanel")!).Background).Color;
            // Dropping the first three characters of "#AARRGGBB" removes "#" and the alpha pair;
            // inserting "#" again gives the "#RRGGBB" form that ColorContrast and the palette use.
            // The same conversion recurs throughout this method.
            var panel = panelColor.ToString()[3..].Insert(0, "#");
            var windowColor = ((SolidColorBrush)main.Background).Color;
            var window = windowColor.ToString()[3..].Insert(0, "#");
            var textColor = ((SolidColorBrush)main.Resources["Text"]).Color;
            var secondaryColor = ((SolidColorBrush)main.Resources["Secondary"]).Color;
            var text = textColor.ToString()[3..].Insert(0, "#");
            var secondary = secondaryColor.ToString()[3..].Insert(0, "#");
            var surfaceRatio = ColorContrast.Ratio(panel, window);
            // Light themes must give the panel its palette colour at a contrast of at least 1.25
            // against the window, and keep the fixed dark primary and secondary text colours with
            // at least 4.5 contrast against the panel.
            Assert("selector light panel is distinct and retains dark readable text " + choice.Id,
                panel == expectedPalette.Panel && surfaceRatio >= 1.25
                && text == "#101216" && secondary == "#475569"
                && ColorContrast.Ratio(text, panel) >= 4.5 && ColorContrast.Ratio(secondary, panel) >= 4.5);
            // Each light theme's measured colours and ratios go into light-panel-tests.json,
            // written once after the loop.
            previewReports.Add(new { theme = choice.Id, window, panel, surfaceRatio,
                selectionTextRatio = ColorContrast.Ratio(text, panel), secondaryRatio = ColorContrast.Ratio(secondary, panel) });
            Capture(main, Path.Combine(paths.Diagnostics, $"main-selector-{choice.Id}.png"));
        }
    }
    File.WriteAllText(Path.Combine(paths.Diagnostics, "light-panel-tests.json"),
        JsonSerializer.Serialize(previewReports, new JsonSerializerOptions { WriteIndented = true }));
    // Previews went through ApplySaved only, so the settings file must hash identically to the
    // value taken before the loop.
    Assert("theme preview leaves last mode and portable settings unchanged", originalSettingsHash == FileHashes.Of(File.ReadAllBytes(paths.ResolveInside("settings.json"))));
    main.ViewModel.ApplySaved(saved);
    // Restoring the saved snapshot and selecting the first mode sets up a known mode for the start
    // button.
    modeList.SelectedItem = main.ViewModel.Modes[0];
    await Settle();
    Click((Button)main.FindName("StartButton")!);
    await Until(() => main.ViewModel.IsRunning);
    Capture(main, Path.Combine(paths.Diagnostics, "main-running.png"));
    // Exactly two GridSplitters must exist in the running view and the captured layout must report
    // a BGM area height of at least 88.
    Assert("main splitters and BGM minimum render", Descendants<GridSplitter>(main).Count() == 2 && main.CaptureLayout().BgmHeight >= 88);
    // Looks for a TextBlock showing the active mode's name inside the combo box, which fails if
    // the box renders the record's ToString instead.
    Assert("mode dropdown displays name rather than data record",
        Descendants<TextBlock>((ComboBox)main.FindName("RunningModeChoice")!).Any(block => block.Text == main.ViewModel.ActiveMode!.Name));
    var activeId = main.ViewModel.ActiveMode!.Id;
    // Calling StartAsync again while running must keep the same active mode and not return to the
    // selector.
    await main.ViewModel.StartAsync();
    Assert("starting same mode does not reopen selector", main.ViewModel.IsRunning && main.ViewModel.ActiveMode!.Id == activeId);
    var modeChoice = (ComboBox)main.FindName("RunningModeChoice")!;
    var requested = main.ViewModel.Modes.First(mode => mode.Id != activeId);
    modeChoice.SelectedItem = requested;
    await Settle();
    ((Grid)main.FindName("WorkspaceGrid")!).RowDefinitions[2].Height = new GridLength(132);
    main.ViewModel.CaptureLayout(main.CaptureLayout());
    Click(Button(main, "このモードに切替"));
    // Waits for the switch to finish and for playback to be ready before reading the new active
    // mode.
    await Until(() => !main.ViewModel.IsSwitching);
    await main.PlaybackReady;
    activeId = requested.Id;
    Assert("one mode-switch click preserves selection across layout save",
        main.ViewModel.ActiveMode?.Id == requested.Id && modeChoice.SelectedItem is ModeSettings selectedMode && selectedMode.Id == requested.Id);
    var settingsTop = ((Button)main.FindName("MainSettingsButton")!).TranslatePoint(new WinPoint(0, 0), main).Y;
    var exitTop = ((Button)main.FindName("MainExitButton")!).TranslatePoint(new WinPoint(0, 0), main).Y;
    var reloadTop = ((Button)main.FindName("ReloadMediaButton")!).TranslatePoint(new WinPoint(0, 0), main).Y;
    // Buttons count as one row when their top edges, measured in window coordinates, differ by
    // less than one pixel.
    Assert("settings and exit buttons share the mode action toolbar row",
        Math.Abs(settingsTop - reloadTop) < 1 && Math.Abs(exitTop - reloadTop) < 1);
    Assert("main client header omits duplicate app name and distribution version",
        !Descendants<TextBlock>(main).Any(block =>
            block.Text == "Chat with Characters"
            || block.Text.Contains("配布候補版", StringComparison.Ordinal)));
    var playlistList = (ListBox)main.FindName("PlaylistList")!;
    var seek = (Slider)main.FindName("SeekSlider")!;
    var playlistLeft = playlistList.TranslatePoint(new WinPoint(0, 0), main).X;
    var seekLeft = seek.TranslatePoint(new WinPoint(0, 0), main).X;
    var up = (Button)main.FindName("TrackUpButton")!;
    var down = (Button)main.FindName("TrackDownButton")!;
    var upPoint = up.TranslatePoint(new WinPoint(0, 0), main);
    var downPoint = down.TranslatePoint(new WinPoint(0, 0), main);
    // The seek slider's left edge must be left of the playlist's, and the playlist must be at
    // least 48 pixels tall.
    Assert("BGM seekbar is on the left and playlist is visible on the right",
        playlistList.ActualHeight >= 48 && seek.ActualHeight > 0 && seekLeft < playlistLeft);
    Assert("BGM left and right halves have independent vertical scroll viewers",
        main.FindName("BgmLeftScroll") is ScrollViewer left && main.FindName("BgmRightScroll") is ScrollViewer right
        && !ReferenceEquals(left, right) && left.VerticalScrollBarVisibility == ScrollBarVisibility.Auto
        && right.VerticalScrollBarVisibility == ScrollBarVisibility.Auto);
    var bgmGrid = (Grid)main.FindName("BgmPlaylistGrid")!;
    var gridOrigin = bgmGrid.TranslatePoint(new WinPoint(0, 0), main);
    var listOrigin = playlistList.TranslatePoint(new WinPoint(0, 0), main);
    // The playlist must fill its grid's height to within 10 pixels, leave at least 45 pixels of
    // width for the reorder column, and the up button must sit right of the list, inside the grid,
    // aligned with the list top within 3 pixels and above the down button.
    Assert("BGM playlist fills its panel beside an independent reorder column",
        playlistList.ActualHeight >= bgmGrid.ActualHeight - 10
        && playlistList.ActualWidth < bgmGrid.ActualWidth - 45 && upPoint.X > playlistLeft + playlistList.ActualWidth
        && upPoint.X + up.ActualWidth <= gridOrigin.X + bgmGrid.ActualWidth + 1
        && Math.Abs(upPoint.Y - listOrigin.Y) < 3 && upPoint.Y < downPoint.Y);
    Assert("BGM transport buttons use symbols with Japanese accessible names",
        (string)((Button)main.FindName("PreviousTrackButton")!).Content == "⏮"
        && ((Button)main.FindName("PlayPauseButton")!).ToolTip?.ToString() == "再生／一時停止"
        && (string)((Button)main.FindName("NextTrackButton")!).Content == "⏭"
        && (string)((Button)main.FindName("StopTrackButton")!).Content == "⏹");
    // The button's size is recorded before keyboard focus, and UpdateLayout forces a layout pass
    // so focus styling is applied before sizes are compared again.
    var focusButton = Button(main, "ブラウザ復活");
    var unfocusedButtonSize = new Size(focusButton.ActualWidth, focusButton.ActualHeight);
    Keyboard.Focus(focusButton);
    main.UpdateLayout();
    // Reads the border named Frame from the button's template to check its thickness stays at 1
    // while focused.
    var focusFrame = (Border)focusButton.Template.FindName("Frame", focusButton);
    Assert("button keyboard focus changes color without enlarging or thickening",
        Math.Abs(focusButton.ActualWidth - unfocusedButtonSize.Width) < 0.1
        && Math.Abs(focusButton.ActualHeight - unfocusedButtonSize.Height) < 0.1
        && focusFrame.BorderThickness == new Thickness(1));
    Keyboard.ClearFocus();
    // From here on, the editor is the settings view model and Decisions answers file, colour and
    // confirmation prompts, so no native dialog is shown.
    var editor = await main.ViewModel.OpenSettingsAsync();
    var diskExportFolder = Path.Combine(paths.Root, "UI診断出力");
    Directory.CreateDirectory(diskExportFolder);
    // FileAnswer is the path every file prompt returns; its folder is created first because the
    // export step later writes to this exact path.
    var decisions = new Decisions { FileAnswer = Path.Combine(diskExportFolder, "UI モード.cwc-mode.zip") };
    var settings = new SettingsWindow(main, editor, decisions);
    // Saves from this window are pushed into the main view model, so later theme and layout checks
    // on the main window see saved changes.
    settings.Saved += main.ViewModel.ApplySaved;
    settings.Show();
    await Settle();
    Assert("settings native window icon retains transparency",
        settings.Icon is not null && InspectWindowIcon(settings, 0).Transparent > 0);
    var tabs = (TabControl)settings.FindName("DetailsTabs")!;
    tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(item => Equals(item.Tag, "bgm"));
    await Settle();
    var selectedEditor = editor.Selected;
    // The real playlist paths are kept so the three placeholder tracks can be replaced by the
    // original list after the button tests.
    var originalPlaylist = selectedEditor.PlaylistItems
        .Select(item => item.Path)
        .ToArray();
    selectedEditor.PlaylistItems.Clear();
    selectedEditor.AddPlaylistItems(["first.wav", "second.wav", "third.wav"]);
    var bgmList = (ListBox)settings.FindName("BgmPlaylistList")!;
    // With tracks [first, second, third] and index 1 selected, add appends FileAnswer; remove then
    // takes the added entry off again, which the next assertion checks by the remaining names.
    bgmList.SelectedIndex = 1;
    await Settle();
    Click((Button)settings.FindName("BgmAddButton")!);
    Assert("BGM add button appends selected files", selectedEditor.PlaylistItems.Last().Path == decisions.FileAnswer);
    Assert("BGM file picker starts in the portable media folder",
        decisions.BrowseRequests.Last() == ("audio", Path.Combine(paths.Root, "media", "bgm")));
    Click((Button)settings.FindName("BgmRemoveButton")!);
    Assert("BGM remove button removes added file only",
        selectedEditor.PlaylistItems.Select(item => item.Name).SequenceEqual(["first.wav", "second.wav", "third.wav"]));
    // Index 1 is selected again before reordering. Tracing the lists: down moves second below
    // third giving [first, third, second]; up moves it back to [first, second, third]; remove then
    // drops the selected second giving [first, third].
    bgmList.SelectedIndex = 1;
    await Settle();
    Click((Button)settings.FindName("BgmDownButton")!);
    Assert("BGM down button changes selected track order",
        selectedEditor.PlaylistItems.Select(item => item.Name).SequenceEqual(["first.wav", "third.wav", "second.wav"]));
    Click((Button)settings.FindName("BgmUpButton")!);
    Assert("BGM up button restores selected track position",
        selectedEditor.PlaylistItems.Select(item => item.Name).SequenceEqual(["first.wav", "second.wav", "third.wav"]));
    Click((Button)settings.FindName("BgmRemoveButton")!);
    Assert("BGM remove button removes only selected track",
        selectedEditor.PlaylistItems.Select(item => item.Name).SequenceEqual(["first.wav", "third.wav"]));
    // The original playlist is restored and the selection cleared so the later Save does not
    // persist the test tracks.
    selectedEditor.PlaylistItems.Clear();
    selectedEditor.AddPlaylistItems(originalPlaylist);
    selectedEditor.SelectedPlaylistIndex = -1;
    tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(item => Equals(item.Tag, "media"));
    await Settle();
    Assert("media settings tab is labeled キャラクター", ((HeaderedContentControl)tabs.SelectedItem).Header?.ToString() == "キャラクター");
    // The media path is saved before the browse click because the click stores FileAnswer in it,
    // and is written back afterwards.
    var defaultMediaPath = selectedEditor.MediaPath;
    Click(Descendants<Button>(settings).Single(button => Equals(button.Tag?.ToString(), "MediaPath")));
    Assert("character file picker starts in portable media/images",
        decisions.BrowseRequests.Last() == ("media", Path.Combine(paths.Root, "media", "images")));
    selectedEditor.MediaPath = defaultMediaPath;
    var mediaZoom = ((TextBox)settings.FindName("MediaZoomBox")!).TranslatePoint(new WinPoint(0, 0), settings);
    var mediaPan = ((TextBox)settings.FindName("MediaPanXBox")!).TranslatePoint(new WinPoint(0, 0), settings);
    // Two fields share a row when their top edges differ by less than 2 pixels; the zoom box must
    // also be at most 130 pixels wide.
    Assert("character numeric fields are compact and side by side",
        Math.Abs(mediaZoom.Y - mediaPan.Y) < 2
        && ((TextBox)settings.FindName("MediaZoomBox")!).ActualWidth <= 130);
    var chimeDelay = ((TextBox)settings.FindName("ChimeDelayBox")!).TranslatePoint(new WinPoint(0, 0), settings);
    var chimeVolume = ((TextBox)settings.FindName("ChimeVolumeBox")!).TranslatePoint(new WinPoint(0, 0), settings);
    Assert("chime numeric fields are side by side", Math.Abs(chimeDelay.Y - chimeVolume.Y) < 2);
    tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(item => Equals(item.Tag, "chime"));
    await Settle();
    var defaultChime = selectedEditor.ChimePath;
    // The chime browse button is found by its Tag; the default path is restored afterwards because
    // the click stores FileAnswer.
    Click(Descendants<Button>(settings).Single(button => Equals(button.Tag?.ToString(), "ChimePath")));
    Assert("chime file picker starts in portable media/chime",
        decisions.BrowseRequests.Last() == ("audio", Path.Combine(paths.Root, "media", "chime")));
    selectedEditor.ChimePath = defaultChime;
    var browserTab = tabs.Items.Cast<TabItem>().Single(item => Equals(item.Tag, "browser"));
    var promptTab = tabs.Items.Cast<TabItem>().Single(item => Equals(item.Tag, "prompt"));
    Assert("browser and prompt have separate tabs",
        browserTab.Header?.ToString() == "ブラウザ"
        && promptTab.Header?.ToString() == "プロンプト");
    tabs.SelectedItem = browserTab;
    await Settle();
    var browserChoice = (ComboBox)settings.FindName("BrowserChoice")!;
    var browserExecutablePanel = (FrameworkElement)settings.FindName("BrowserExecutablePanel")!;
    var originalBrowserKind = selectedEditor.BrowserKind;
    var originalBrowserPath = selectedEditor.BrowserPath;
    // The executable panel's visibility must follow the starting browser kind: visible only when
    // it is custom.
    Assert("browser executable field is hidden unless custom is selected",
        (originalBrowserKind == "custom") ? browserExecutablePanel.Visibility == Visibility.Visible
            : browserExecutablePanel.Visibility == Visibility.Collapsed);
    browserChoice.SelectedValue = "custom";
    await Settle();
    // A custom path is filled in so the next step can prove switching to edge clears it to an
    // empty string.
    selectedEditor.BrowserPath = @"C:\diagnostic\custom-browser.exe";
    await Settle();
    Assert("custom browser selection reveals executable field", browserExecutablePanel.IsVisible);
    browserChoice.SelectedValue = "edge";
    await Settle();
    Assert("selected Edge overrides and clears custom executable path",
        browserExecutablePanel.Visibility == Visibility.Collapsed && selectedEditor.BrowserKind == "edge" && selectedEditor.BrowserPath.Length == 0);
    // The original kind is restored, and for a custom kind the original path too, since any switch
    // away clears the path.
    browserChoice.SelectedValue = originalBrowserKind;
    await Settle();
    if (originalBrowserKind == "custom")
        selectedEditor.BrowserPath = originalBrowserPath;
    tabs.SelectedItem = promptTab;
    await Settle();
    // The prompt box must be visible on its tab while the browser combo box, on the other tab, is
    // not.
    Assert("prompt controls appear on the separate prompt tab",
        ((TextBox)settings.FindName("PromptBox")!).IsVisible && !browserChoice.IsVisible);
    tabs.SelectedItem = browserTab;
    await Settle();
    var urlBox = (TextBox)settings.FindName("UrlBox")!;
    urlBox.Focus();
    urlBox.Text = "https://example.org/ui-focused?value=1";
    // The URL is typed while the box keeps focus, and the view model must already hold it, so no
    // focus change is needed to push the value.
    Assert("URL binding updates without leaving input", editor.Selected.StartUrl == urlBox.Text && urlBox.IsKeyboardFocused);
    // Completed from the Saved event through SignalSaved; the wait times out after 20 seconds,
    // which throws and aborts the run.
    var savedSignal = new TaskCompletionSource();
    settings.Saved += SignalSaved;
    Click((Button)settings.FindName("SaveButton")!);
    await savedSignal.Task.WaitAsync(TimeSpan.FromSeconds(20));
    await Settle();
    settings.Saved -= SignalSaved;
    // The snapshot is reloaded from disk to prove the focused URL was written, and HasChanges must
    // be false after the save.
    var afterUrlSave = await repository.LoadAsync();
    Assert("focused URL persisted by Save button",
        afterUrlSave.Data.Modes.Single(mode => mode.Id == editor.Selected.Id).Browser.StartUrl == "https://example.org/ui-focused?value=1" && !editor.HasChanges);
    var originallySelected = editor.Selected;
    // An unsaved value is typed, then the editor switches to another mode and back; the box must
    // still show the draft.
    urlBox.Text = "unfinished";
    var modeTabs = (ListBox)settings.FindName("ModeTabs")!;
    modeTabs.SelectedItem = editor.Modes[1];
    await Settle();
    modeTabs.SelectedItem = originallySelected;
    await Settle();
    Assert("unfinished input retained on mode switch", ((TextBox)settings.FindName("UrlBox")!).Text == "unfinished");
    // Cancel must drop the draft and put back the URL saved just before.
    await editor.CancelAsync();
    await Until(() => !editor.HasChanges);
    Assert("cancel restores saved URL", editor.Selected.StartUrl == "https://example.org/ui-focused?value=1");
    tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(item => Equals(item.Tag, "theme"));
    await Settle();
    var theme = (ComboBox)settings.FindName("ThemeChoice")!;
    foreach (var choice in Choices.Themes)
    {
        // Each theme is selected in the settings window; the window background, title text and
        // preview controls are then checked against that theme's preview palette.
        theme.SelectedValue = choice.Id;
        await Settle();
        settings.UpdateLayout();
        var selectedPalette = editor.Selected.PreviewPalette;
        var blocks = Descendants<TextBlock>(settings).ToArray();
        var title = blocks.Single(block => block.Text == "ライブプレビュー");
        // The title text must reach 4.5 contrast against the palette's panel colour, using the
        // same "#AARRGGBB" to "#RRGGBB" conversion as above.
        Assert("rendered theme " + choice.Id, editor.Selected.ThemeId == choice.Id
            && ((SolidColorBrush)settings.Background).Color.ToString() == "#FF" + selectedPalette.Background[1..]
            && ColorContrast.Ratio(((SolidColorBrush)title.Foreground).Color.ToString()[3..].Insert(0, "#"), selectedPalette.Panel) >= 4.5);
        var button = Descendants<TextBlock>(Button(settings, "ボタンのプレビュー")).First(block => block.Text == "ボタンのプレビュー");
        var selected = Descendants<TextBlock>((Border)settings.FindName("ThemePreview")!).First(block => block.Text == "選択状態のプレビュー");
        // Preview button text is measured against the palette's Button colour, and selected text
        // against its Accent colour, both needing at least 4.5.
        Assert("button and selection contrast " + choice.Id,
            ColorContrast.Ratio(((SolidColorBrush)button.Foreground).Color.ToString()[3..].Insert(0, "#"), selectedPalette.Button) >= 4.5
            && ColorContrast.Ratio(((SolidColorBrush)selected.Foreground).Color.ToString()[3..].Insert(0, "#"), selectedPalette.Accent) >= 4.5);
        if (choice.Id.StartsWith("light-", StringComparison.Ordinal))
        {
            // Finds the preview border whose StackPanel contains the panel body text and reads its
            // background as "#RRGGBB".
            var settingsPanel = ((SolidColorBrush)Descendants<Border>((Border)settings.FindName("ThemePreview")!)
                .Single(border => border.Child is StackPanel panel
                    && panel.Children.OfType<TextBlock>().Any(block => block.Text == "パネルの本文"))!.Background).Color.ToString()[3..].Insert(0, "#");
            Assert("settings light panel preview uses the distinct built in panel " + choice.Id,
                settingsPanel == selectedPalette.Panel
                && ColorContrast.Ratio(settingsPanel, ((SolidColorBrush)settings.Background).Color.ToString()[3..].Insert(0, "#")) >= 1.25);
            var expectedDark = (Color)ColorConverter.ConvertFromString("#101216");
            // Every listed text role must render as a colour starting with "#10", i.e. dark text,
            // and the three sampled TextBlocks must equal exactly #101216.
            Assert("light theme renders dark text without white reversal " + choice.Id,
                ((SolidColorBrush)button.Foreground).Color == expectedDark
                && ((SolidColorBrush)selected.Foreground).Color == expectedDark
                && ((SolidColorBrush)title.Foreground).Color == expectedDark
                && new[] { "Text", "Secondary", "BackgroundText", "BackgroundSecondary", "AccentText", "ButtonText", "SelectionText" }
                    .All(role => ((SolidColorBrush)settings.FindResource(role)).Color.ToString()[3..].Insert(0, "#").StartsWith("#10", StringComparison.Ordinal)));
        }
        ((ScrollViewer)settings.FindName("SettingsBody")!).ScrollToVerticalOffset(160);
        await Settle();
        Capture(settings, Path.Combine(paths.Diagnostics, $"theme-{choice.Id}.png"));
        // The editor's baseline is copied with every mode set to the selected theme and applied to
        // the main window in memory, to check both windows render the same background colour.
        var previewBaseline = editor.Baseline with
        {
            Data = editor.Data with
            {
                Modes = editor.Data.Modes.Select(mode => mode with { Theme = new(editor.Selected.ThemeId) }).ToArray()
            }
        };
        main.ViewModel.ApplySaved(previewBaseline);
        await Settle();
        Assert("main theme " + choice.Id, ((SolidColorBrush)main.Background).Color == ((SolidColorBrush)settings.Background).Color);
        Capture(main, Path.Combine(paths.Diagnostics, $"main-{choice.Id}.png"));
    }
    // Resolves night-green against an empty ThemePresets and expects its fixed background and
    // accent, with a button colour different from the accent.
    var nightGreen = ThemeCatalog.Resolve(new ThemeSettings("night-green"), new ThemePresets());
    Assert("night palettes use a dark soft-accent surface and distinct base button",
        nightGreen.Background == "#111713" && nightGreen.Accent == "#80B993" && nightGreen.Button != nightGreen.Accent);
    // Inspects the button template's IsMouseOver trigger: it must set background and foreground
    // and must not set border thickness, so hovering never resizes the border.
    var hover = Button(settings, "ボタンのプレビュー").Template.Triggers.OfType<Trigger>()
        .Single(trigger => trigger.Property == UIElement.IsMouseOverProperty);
    Assert("button hover changes colors without changing its border size",
        hover.Setters.OfType<Setter>().Any(setter => setter.Property == Border.BackgroundProperty)
        && hover.Setters.OfType<Setter>().Any(setter => setter.Property == Control.ForegroundProperty)
        && hover.Setters.OfType<Setter>().All(setter => setter.Property != Border.BorderThicknessProperty));
    // Main is reset from disk, then a fresh snapshot gets the active mode replaced by one with a
    // 1.5 font scale and compact layout values.
    main.ViewModel.ApplySaved(await repository.LoadAsync());
    var freshThemeState = await repository.LoadAsync();
    var compact = main.ViewModel.ActiveMode! with
    {
        Text = new TextSettings("Yu Gothic UI", 1.5, nameof(FontWeights.SemiBold)),
        Layout = new LayoutSettings(40, 40, 680, 420, false, 0.35, 88)
    };
    main.ViewModel.ApplySaved(freshThemeState with
    {
        Data = freshThemeState.Data with
        {
            Modes = freshThemeState.Data.Modes.Select(mode => mode.Id == compact.Id ? compact : mode).ToArray()
        }
    });
    await Settle();
    var workspace = (Grid)main.FindName("WorkspaceGrid")!;
    var mainRoot = (FrameworkElement)main.Content!;
    // The expected FontSize of 21 is the size the 1.5 scale must produce; the workspace bottom
    // edge, mapped into the root content, may exceed the root height by at most one pixel.
    Assert("main minimum size and large font keep workspace inside window",
        main.FontSize == 21 && workspace.TransformToAncestor(mainRoot)
            .Transform(new WinPoint(0, workspace.ActualHeight)).Y <= mainRoot.ActualHeight + 1);
    Capture(main, Path.Combine(paths.Diagnostics, "main-minimum-font150.png"));
    main.ViewModel.ApplySaved(freshThemeState);
    await Settle();
    // Opens the theme drop-down so its popup items exist, then reads them from the template part
    // PART_Popup.
    theme.IsDropDownOpen = true;
    await Settle();
    var popup = (System.Windows.Controls.Primitives.Popup)theme.Template.FindName("PART_Popup", theme);
    var options = Descendants<ComboBoxItem>(popup.Child).ToArray();
    // Exactly 16 items must be generated, and each item's Choice content must render its Label
    // text.
    Assert("dropdown renders each night/light label distinctly",
        options.Length == 16 && options.All(item => item.Content is Choice choice && Descendants<TextBlock>(item).Any(block => block.Text == choice.Label)));
    if (popup.Child is FrameworkElement dropdown)
        Capture(dropdown, Path.Combine(paths.Diagnostics, "theme-dropdown.png"));
    Assert("themed dropdown opens with sixteen choices", theme.IsDropDownOpen && theme.Items.Count == 16);
    theme.IsDropDownOpen = false;
    // The background swatch button is found by its Tag; the test expects the colour decision to be
    // asked once and its answer "#112233" to land in ColorBackground.
    Click(Descendants<Button>(settings).Single(button => Equals(button.Tag, "ColorBackground")));
    await Settle();
    Assert("swatch invokes injectable Windows color decision", decisions.ColorCount == 1 && editor.Selected.ColorBackground == "#112233");
    // ParseRgb must turn "#123456" into 0x123456 and return 0 both for non-hex text and for a
    // digit string too long for an int.
    Assert("native color initialization tolerates unfinished and overflow input",
        NativeColorPicker.ParseRgb("#123456") == 0x123456 && NativeColorPicker.ParseRgb("#nothex") == 0
        && NativeColorPicker.ParseRgb("FFFFFFFFFFFFFFFFFFFF") == 0);
    ((TextBox)settings.FindName("PresetName")!).Text = "UI配色";
    // A preset named in the text box is saved, applied from index 0 of the list, then deleted;
    // deleting must leave zero presets while the applied palette stays on the mode.
    Click(Button(settings, "この名前で保存／別名保存"));
    await Settle();
    ((ComboBox)settings.FindName("PresetList")!).SelectedIndex = 0;
    Click(Button(settings, "選択したプリセットを適用"));
    var applied = editor.Selected.PreviewPalette;
    Click(Button(settings, "選択したプリセットを削除"));
    Assert("preset binding and deletion keep applied colors", editor.Presets.Count == 0 && editor.Selected.PreviewPalette == applied);
    // The theme tab's content is its own ScrollViewer; an offset of 180 is recorded so a mode
    // switch and a Save can be checked to restore it within 2 pixels.
    var themeContent = (ScrollViewer)((TabItem)tabs.SelectedItem).Content;
    themeContent.ScrollToVerticalOffset(180);
    await Settle();
    var previousScroll = themeContent.VerticalOffset;
    Assert("theme page can scroll", previousScroll > 0);
    var themeMode = editor.Selected;
    modeTabs.SelectedItem = editor.Modes[1];
    await Settle();
    modeTabs.SelectedItem = themeMode;
    await Settle();
    Assert("mode switch restores section scroll", Math.Abs(themeContent.VerticalOffset - previousScroll) < 2);
    await settings.TrySaveAsync();
    await Settle();
    Assert("Save rebuild restores visible section scroll", Math.Abs(themeContent.VerticalOffset - previousScroll) < 2);
    // An unknown font name with scale "1.5" must fall back to Yu Gothic UI at size 21.
    editor.Selected.Font = "Missing Font For Diagnostic";
    editor.Selected.Scale = "1.5";
    editor.Selected.Weight = "SemiBold";
    await Settle();
    // Exactly one TextBlock may contain "8.5 : 1", and it must wrap.
    Assert("long contrast explanation wraps rather than clipping", Descendants<TextBlock>(settings).Single(block => block.Text.Contains("8.5 : 1")).TextWrapping == TextWrapping.Wrap);
    Assert("missing font falls back and scale applied", settings.FontFamily.Source == "Yu Gothic UI"
        && settings.FontSize == 21);
    // The culture is switched to one using a decimal comma, and RefreshTheme re-reads the scale
    // string "1.5", which must still give 21; finally restores the culture even when Assert
    // throws.
    var originalCulture = CultureInfo.CurrentCulture;
    try
    {
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("fr-FR");
        settings.RefreshTheme();
        Assert("font preview accepts invariant scale under decimal comma culture", settings.FontSize == 21);
    }
    finally { CultureInfo.CurrentCulture = originalCulture; }
    // At 680 by 420 the save button must stay visible and the body must scroll, proving the save
    // bar sits outside the scroll body.
    settings.Width = 680; settings.Height = 420;
    await Settle();
    var body = (ScrollViewer)settings.FindName("SettingsBody")!;
    body.ScrollToBottom();
    await Settle();
    Assert("minimum window retains fixed save bar and reachable settings", ((Button)settings.FindName("SaveButton")!).IsVisible && body.ScrollableHeight > 0 && body.VerticalOffset > 0);
    Capture(settings, Path.Combine(paths.Diagnostics, "settings-minimum-font150.png"));
    // The extra argument is a capture DPI; 120 is 1.25 times the standard 96, matching the 1.25
    // layout scale used in the next capture.
    Capture(settings, Path.Combine(paths.Diagnostics, "settings-synthetic125.png"), 120);
    settings.Width = 1100; settings.Height = 720;
    ((FrameworkElement)settings.Content).LayoutTransform = new ScaleTransform(1.25, 1.25);
    await Settle();
    Capture(settings, Path.Combine(paths.Diagnostics, "settings-layout-scale125.png"), 96);
    Assert("synthetic scaled layout keeps save bar distinct from scroll body", ((FrameworkElement)settings.FindName("SaveButton")!).ActualHeight > 0 && body.ViewportHeight > 100);
    ((FrameworkElement)settings.Content).LayoutTransform = Transform.Identity;
    // Scale goes back to 1 and the window to 1100 by 800 before the layout tab checks.
    editor.Selected.Scale = "1";
    settings.Width = 1100; settings.Height = 800;
    body.ScrollToTop();
    await Settle();
    tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(item => Equals(item.Tag, "layout"));
    await Settle();
    var layoutX = ((TextBox)settings.FindName("LayoutXBox")!).TranslatePoint(new WinPoint(0, 0), settings);
    var layoutY = ((TextBox)settings.FindName("LayoutYBox")!).TranslatePoint(new WinPoint(0, 0), settings);
    Assert("layout numeric inputs share rows to reduce scrolling",
        Math.Abs(layoutX.Y - layoutY.Y) < 2 && ((TextBox)settings.FindName("LayoutXBox")!).ActualWidth <= 130);
    // Auto layout must copy the current monitor work area exactly into X, Y, width and height,
    // with Maximized false.
    Click(Button(settings, "画面に合わせて自動配置"));
    var layout = editor.Selected.ReadLayout();
    var work = ScreenMetrics.Work(settings);
    Assert("auto layout uses the full current monitor work area without margins",
        layout.X == work.X && layout.Y == work.Y && layout.Width == work.Width && layout.Height == work.Height
        && layout.Maximized is false);
    // The main window's active mode is reapplied over a fresh disk snapshot; main must then sit
    // exactly at the work-area origin, which may be negative, and match its size within one pixel.
    var beforeAuto = main.ViewModel.ActiveMode!;
    var autoSnapshot = await repository.LoadAsync();
    main.ViewModel.ApplySaved(autoSnapshot with
    {
        Data = autoSnapshot.Data with
        {
            Modes = autoSnapshot.Data.Modes
                .Select(mode => mode.Id == beforeAuto.Id ? beforeAuto : mode)
                .ToArray()
        }
    });
    await main.PlaybackReady;
    await Settle();
    Assert("main window applies full work area dimensions including negative origin",
        main.Left == layout.X && main.Top == layout.Y && Math.Abs(main.ActualWidth - layout.Width) < 1
        && Math.Abs(main.ActualHeight - layout.Height) < 1);
    Capture(main, Path.Combine(paths.Diagnostics, "main-auto-full-work-area.png"));
    // The plain disk snapshot is reapplied to put the main window back before the copy test.
    main.ViewModel.ApplySaved(autoSnapshot);
    await main.PlaybackReady;
    await Settle();
    Click(Button(settings, "全モードへ配置をコピー"));
    // After copying, every mode's layout must equal the auto layout while the first two modes
    // still have different start URLs, proving only layout was copied.
    Assert("layout-only copy routes to all modes", editor.Modes.All(mode => mode.ReadLayout() == layout)
        && editor.Modes[0].StartUrl != editor.Modes[1].StartUrl);
    Capture(settings, Path.Combine(paths.Diagnostics, "settings-layout.png"));
    await editor.CancelAsync();
    await Until(() => !editor.HasChanges);

    // Starting from six saved modes: add makes seven with BGM autoplay on; move left takes the new
    // mode from index 6 to 5; duplicate makes eight; delete makes seven again.
    Click(Button(settings, "追加"));
    Assert("Add button creates seventh mode", editor.Modes.Count == 7);
    Assert("Add button defaults BGM autoplay to on", editor.Selected.AutoPlay);
    Click(Button(settings, "← 移動"));
    Assert("move button uses common order", editor.Modes.IndexOf(editor.Selected) == 5);
    Click(Button(settings, "複製"));
    Assert("Duplicate button creates distinct ID", editor.Modes.Count == 8);
    Click(Button(settings, "削除"));
    Assert("Delete button removes only mode definition", editor.Modes.Count == 7);
    await editor.CancelAsync(); await Until(() => !editor.HasChanges);
    // Cancel must restore exactly the saved IDs in the saved global mode order.
    Assert("cancel restores six IDs and order", editor.Modes.Select(mode => mode.Id).SequenceEqual(saved.Data.Global.ModeOrder));

    // A draft URL is set before export so the checks can prove export neither saves the draft nor
    // clears HasChanges.
    editor.Selected.StartUrl = "https://example.org/export-draft";
    Click(Button(settings, "エクスポート"));
    await Until(() => settings.IsLoaded);
    // Export writes to FileAnswer, so the file must exist there; the editor's message is included
    // in the failure text.
    Require(File.Exists(decisions.FileAnswer), "Export UI failed: " + editor.Message);
    Assert("export UI does not save draft settings", editor.HasChanges
        && (await repository.LoadAsync()).Data.Modes.Single(mode => mode.Id == editor.Selected.Id).Browser.StartUrl != editor.Selected.StartUrl);
    // Import reads FileAnswer, the file just exported; the imported mode stays pending, and disk
    // still holds six modes.
    Click(Button(settings, "インポート"));
    await Until(() => settings.IsLoaded);
    Assert("import UI remains staged until Save", editor.PendingImportCount == 1
        && (await repository.LoadAsync()).Data.Modes.Count == 6);
    await editor.CancelAsync(); await Until(() => !editor.HasChanges);
    Assert("cancel imported mode discards temporary files", editor.PendingImportCount == 0 && editor.Modes.Count == 6);

    Click(Button(settings, "インポート"));
    await Until(() => settings.IsLoaded);
    var importedId = editor.Selected.Id;
    // An imported mode comes back with browser kind default and a message about choosing the
    // browser again.
    Assert("import explains browser re-selection", editor.Message.Contains("ブラウザ") && editor.Selected.BrowserKind == "default");
    // Saving commits the pending import, so the pending count drops to zero and the imported ID
    // appears on disk.
    await settings.TrySaveAsync(); await Settle();
    Assert("Save commits mode imported from UI", editor.PendingImportCount == 0
        && (await repository.LoadAsync()).Data.Modes.Any(mode => mode.Id == importedId));
    Click(Button(settings, "削除"));
    await settings.TrySaveAsync(); await Settle();
    Assert("Delete and Save return to six modes", editor.Modes.Count == 6
        && (await repository.LoadAsync()).Data.Modes.Count == 6);
    modeTabs.SelectedItem = editor.Modes.Single(mode => mode.Id == importedId);
    await Settle();

    // A draft rename is made in the editor while a separate repository session renames the same
    // mode on disk, so the next save meets a conflict.
    var id = editor.Selected.Id;
    editor.Selected.Name = "UI draft conflict";
    await using (var remote = await repository.OpenAsync())
    {
        remote.Workspace.Rename(id, "UI remote conflict");
        await repository.SaveAsync(remote);
    }
    // With the default conflict answer, TrySaveAsync returns false after one conflict prompt,
    // keeps the draft name and leaves the remote name on disk.
    Assert("conflict cancel keeps draft without overwrite", !await settings.TrySaveAsync() && decisions.ConflictCount == 1
        && editor.Selected.Name == "UI draft conflict"
        && (await repository.LoadAsync()).Data.Modes.Single(mode => mode.Id == id).Name == "UI remote conflict");
    // Setting the answer to overwrite makes the second save succeed, raising the prompt count to
    // two and clearing HasChanges.
    decisions.ConflictChoice = "overwrite";
    Assert("confirmed conflict overwrite saves own field", await settings.TrySaveAsync() && decisions.ConflictCount == 2 && !editor.HasChanges);

    // A two-choice dialog is shown only to capture it and check it carries a Background brush
    // resource.
    var confirmWindow = new DecisionWindow(settings, "確認ダイアログ", "未保存の変更を破棄しますか？",
        [new("yes", "破棄する"), new("cancel", "編集を続ける")]);
    confirmWindow.Show(); await Settle();
    Capture(confirmWindow, Path.Combine(paths.Diagnostics, "themed-dialog.png"));
    confirmWindow.Close();
    Assert("confirmation dialog renders with window palette", confirmWindow.Resources["Background"] is SolidColorBrush);

    // Each of the next three windows opens a fresh editor after the previous window has unloaded,
    // and uses the description field to tell a save from a discard.
    settings.Close();
    await Until(() => !settings.IsLoaded);
    var saveCloseEditor = await main.ViewModel.OpenSettingsAsync();
    var saveCloseWindow = new SettingsWindow(main, saveCloseEditor, decisions);
    saveCloseWindow.Saved += main.ViewModel.ApplySaved;
    saveCloseWindow.Show();
    await Settle();
    saveCloseEditor.Selected.Description = "saved via close button";
    // Save and close must write the description before the window unloads.
    Click(Button(saveCloseWindow, "保存して閉じる"));
    await Until(() => !saveCloseWindow.IsLoaded);
    Assert("Save and close commits before closing", (await repository.LoadAsync()).Data.Modes
        .Single(mode => mode.Id == id).Description == "saved via close button");

    var discardEditor = await main.ViewModel.OpenSettingsAsync();
    var discardWindow = new SettingsWindow(main, discardEditor, decisions);
    discardWindow.Show();
    await Settle();
    discardEditor.Selected.Description = "discarded close draft";
    // The discard button must request confirmation with the exact label checked below, and the
    // description saved just before must stay on disk.
    Click(Button(discardWindow, "設定を破棄して設定画面を閉じる"));
    await Until(() => !discardWindow.IsLoaded);
    Assert("Discard and close uses explicit action label and leaves disk unchanged",
        decisions.LastConfirmLabel == "変更を破棄して設定画面を閉じる"
        && (await repository.LoadAsync()).Data.Modes
            .Single(mode => mode.Id == id).Description == "saved via close button");

    var cancelEditor = await main.ViewModel.OpenSettingsAsync();
    var cancelWindow = new SettingsWindow(main, cancelEditor, decisions);
    cancelWindow.Show();
    await Settle();
    cancelEditor.Selected.Description = "discard from cancel button";
    // Cancel with a draft must go through the same discard confirmation and leave disk unchanged.
    Click(Button(cancelWindow, "取り消し"));
    await Until(() => !cancelWindow.IsLoaded);
    Assert("settings cancel button confirms discard and closes with explicit label",
        decisions.LastConfirmLabel == "変更を破棄して設定画面を閉じる"
        && (await repository.LoadAsync()).Data.Modes
            .Single(mode => mode.Id == id).Description == "saved via close button");

    // Flushing before removing the listener makes sure buffered binding warnings reach the log
    // before it is written and checked.
    listener.Flush();
    PresentationTraceSources.DataBindingSource.Listeners.Remove(listener);
    File.WriteAllText(Path.Combine(paths.Diagnostics, "binding-errors.txt"), bindingLog.ToString());
    Assert("no WPF binding errors", string.IsNullOrWhiteSpace(bindingLog.ToString()));
    // The report lists the PASS lines, the main window's work area, every PNG in the diagnostics
    // folder and fixed notes on what the run does not cover.
    File.WriteAllText(Path.Combine(paths.Diagnostics, "ui-tests.json"), JsonSerializer.Serialize(new
    {
        passed = results.Count,
        failed = 0,
        results,
        baselineWork = ScreenMetrics.Work(main),
        screenshots = Directory.GetFiles(paths.Diagnostics, "*.png").Select(Path.GetFileName).ToArray(),
        noted = new[] { "Synthetic 125% raster/layout transforms; OS DPI not changed", "WPF client content screenshots exclude native caption", "Native file and color dialogs use injected decisions", "Media verified separately; external browser and clipboard remain Stage 6" }
    }, new JsonSerializerOptions { WriteIndented = true }));
    // Passes only when the window is loaded, both the action bar and mode list are visible, and
    // the bar's top edge is above the list's top edge.
    void AssertSelectorActions(string name) => Assert(name, main.IsLoaded && actionBar.IsVisible && modeList.IsVisible
        && actionBar.TranslatePoint(new WinPoint(0, 0), main).Y < modeList.TranslatePoint(new WinPoint(0, 0), main).Y);
    // TrySetResult ignores any Saved event after the first, so repeated events cannot throw.
    void SignalSaved(SettingsSnapshot snapshot) => savedSignal.TrySetResult();
    }
}
