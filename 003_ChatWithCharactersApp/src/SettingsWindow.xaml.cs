/*
 * Hosts the settings dialog over a SettingsEditor working copy, which is bound as DataContext and
 * handles saving, reloading, package import and export, mode ordering, playlist editing, presets
 * and layout. Button handlers run through Execute or Ui, which turn failures into Editor.Notify
 * messages instead of letting them escape async void handlers. The closeApproved flag links the
 * explicit close paths with Window_Closing, so a close that has already been confirmed is not
 * intercepted again. The operation token is shared by Package, Stop_Click and Window_Closing, and
 * only one import or export runs at a time. Once the window has closed, the editor is unsubscribed
 * and disposed asynchronously.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ChatWithCharacters.Core;
using ChatWithCharacters.Presentation;
using ChatWithCharacters.Storage;
using ChatWithCharacters.Windows;

namespace ChatWithCharacters.App;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Closed gets several handlers, which run in the order they are added: the draft copy is
    /// cancelled first, then the owner is told settings are hidden, and finally the subscriptions
    /// are released and the editor is disposed. RefreshTheme runs last so the tree built by
    /// InitializeComponent receives the selected mode's palette.
    /// </summary>
    public SettingsWindow(
        Window owner,
        SettingsEditor editor,
        IUiInteraction? interaction = null,
        IClipboardBackend? clipboard = null)
    {
        draftTransfer = new PromptTransfer(clipboard ?? new WindowsClipboard(), null);
        Owner = owner;
        Editor = editor;
        this.interaction = interaction ?? new UiInteraction(this);
        InitializeComponent();
        // DataContext is set after InitializeComponent, so the XAML bindings resolve against the
        // editor that is passed in.
        DataContext = editor;
        draftNoticeTimer.Tick += DraftNotice_Elapsed;
        Closed += (_, _) =>
        {
            CancelDraftCopy();
            draftNoticeTimer.Tick -= DraftNotice_Elapsed;
        };
        editor.PropertyChanged += Editor_Changed;
        // The ModeEditor instance that was subscribed is kept, so the handler can later be
        // detached from that exact object even after Editor.Selected points elsewhere.
        previousMode = editor.Selected;
        if (previousMode is not null) previousMode.PropertyChanged += SelectedMode_PropertyChanged;
        // DarkTitleBar and ScreenMetrics run on SourceInitialized, when the native window exists,
        // rather than in the constructor.
        SourceInitialized += (_, _) =>
        {
            DarkTitleBar.Apply(this);
            ScreenMetrics.Fit(this, 1100, 800);
            ScreenInfo.Text = ScreenMetrics.Description(this);
        };
        Closing += Window_Closing;
        Loaded += (_, _) =>
        {
            if (Owner is MainWindow main) main.SetSettingsVisible(true);
        };
        Closed += (_, _) =>
        {
            if (Owner is MainWindow main) main.SetSettingsVisible(false);
        };
        // Exceptions from the async disposal are filtered with App.IsOperational and reported,
        // because an exception escaping an async void handler would not be observed by any caller.
        // DataContext is cleared before disposal so bindings stop reading the editor.
        Closed += async (_, _) =>
        {
            editor.PropertyChanged -= Editor_Changed;
            if (previousMode is not null) previousMode.PropertyChanged -= SelectedMode_PropertyChanged;
            previousMode = null;
            LayoutPreview.Dispose();
            DataContext = null;
            try { await editor.DisposeAsync(); } catch (Exception exception) when (App.IsOperational(exception)) { App.ReportOperational(exception); }
        };
        RefreshTheme();
    }
    public SettingsEditor Editor { get; }
    /// <summary>
    /// Holds the task of the most recent draft copy so other code can await it. It starts as a
    /// completed task, so awaiting it before any copy returns at once.
    /// </summary>
    internal Task DraftCopyReady { get; private set; } = Task.CompletedTask;
    private readonly PromptTransfer draftTransfer;
    /// <summary>
    /// The confirmation notice stays visible for the 4 second interval, after which
    /// DraftNotice_Elapsed hides it and stops the timer.
    /// </summary>
    private readonly DispatcherTimer draftNoticeTimer = new() { Interval = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Token source of the copy currently in flight, or null when none is running. CopyDraftAsync
    /// owns and disposes it; CancelDraftCopy only cancels it.
    /// </summary>
    private CancellationTokenSource? draftCopy;
    private readonly IUiInteraction interaction;
    /// <summary>
    /// Non-null exactly while Package runs an import or export. Package uses it to refuse a second
    /// operation, and Stop_Click and Window_Closing use it to cancel.
    /// </summary>
    private CancellationTokenSource? operation;
    /// <summary>
    /// Set just before Close() by the paths that have already saved, cancelled or confirmed.
    /// Without it, Window_Closing cancels the close and starts its own confirmation.
    /// </summary>
    private bool closeApproved;
    /// <summary>
    /// Tag of the details tab whose scroll position is being recorded. It is the key into each
    /// mode's ScrollOffsets.
    /// </summary>
    private string previousSection = "basic";
    private bool restoringScroll;
    private Point dragStart;
    private ModeEditor? dragMode;
    private ModeEditor? previousMode;
    /// <summary>
    /// Raised with the snapshot returned by a successful save, after the save itself has finished.
    /// </summary>
    public event Action<SettingsSnapshot>? Saved;

    /// <summary>
    /// Only changes to Selected matter here. A pending clipboard copy is cancelled so its notice
    /// cannot appear for a different mode, and the PropertyChanged subscription moves from the old
    /// mode to the new one.
    /// </summary>
    private void Editor_Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SettingsEditor.Selected)) return;
        CancelDraftCopy();
        if (previousMode is not null) previousMode.PropertyChanged -= SelectedMode_PropertyChanged;
        previousMode = Editor.Selected;
        if (previousMode is not null) previousMode.PropertyChanged += SelectedMode_PropertyChanged;
        RefreshTheme(); RestoreScroll(); UpdateBgmButtons();
    }

    private void DraftNotice_Elapsed(object? sender, EventArgs e)
    {
        draftNoticeTimer.Stop();
        DraftNotice.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Calls the elapsed handler directly, so the notice disappears and the timer stops immediately
    /// rather than after its interval.
    /// </summary>
    private void CancelDraftCopy()
    {
        draftCopy?.Cancel();
        DraftNotice_Elapsed(null, EventArgs.Empty);
    }

    /// <summary>
    /// The task is stored in DraftCopyReady before it is awaited, so the property reflects the copy
    /// even while this handler is suspended.
    /// </summary>
    private async void CopyDraft_Click(object sender, RoutedEventArgs e)
        => await (DraftCopyReady = CopyDraftAsync());

    /// <summary>
    /// Each call cancels the previous copy and registers its own token source. The finally block
    /// clears draftCopy only when it still points to this request, because a newer copy may already
    /// have replaced it.
    /// </summary>
    private async Task CopyDraftAsync()
    {
        CancelDraftCopy();
        using var request = new CancellationTokenSource();
        draftCopy = request;
        try
        {
            var mode = Editor.Selected;
            if (mode is null) return;
            bool copied = await draftTransfer.CopyAsync(mode.Prompt, request.Token);
            if (!copied)
            {
                Editor.Notify("クリップボードを使用できませんでした。他のアプリのコピー処理が終わってから再度お試しください。");
                return;
            }
            // A cancellation arriving after the clipboard write succeeded, for example from a mode
            // switch, suppresses the notice. The resulting exception is caught by the filter
            // below, since this request is the one that was cancelled.
            request.Token.ThrowIfCancellationRequested();
            DraftNotice.Visibility = Visibility.Visible;
            draftNoticeTimer.Start();
        }
        catch (OperationCanceledException) when (request.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (App.IsOperational(exception))
        {
            Editor.Notify(exception.Message);
            App.ReportOperational(exception);
        }
        finally { if (draftCopy == request) draftCopy = null; }
    }

    private void SelectedMode_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null property name conventionally means all properties changed, so it triggers a theme
        // refresh just as a PreviewPalette change does.
        if (e.PropertyName is null or nameof(ModeEditor.PreviewPalette)) RefreshTheme();
    }

    public void RefreshTheme()
    {
        var mode = Editor.Selected;
        if (mode is null) return;
        // The scale is parsed with the current culture first and then with the invariant culture,
        // and only finite results are clamped to 0.8..1.5. For example, "1.2" under a
        // comma-decimal culture fails the first parse and yields 1.2 from the second; "2" gives
        // 1.5; "NaN" or "abc" gives 1.
        double scale = (double.TryParse(mode.Scale, NumberStyles.Float, CultureInfo.CurrentCulture, out var parsed)
            || double.TryParse(mode.Scale, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
            && double.IsFinite(parsed) ? Math.Clamp(parsed, .8, 1.5) : 1;
        ThemeResources.Apply(this, mode.PreviewPalette,
            new TextSettings(mode.Font, scale, mode.Weight));
    }

    /// <summary>
    /// Missing package assets are listed one per line, and any cancellation gets a fixed message.
    /// Exceptions that App.IsOperational accepts are shown and reported, while all others propagate
    /// to the caller.
    /// </summary>
    private async Task Execute(Func<Task> action)
    {
        try { await action(); }
        catch (MissingPackageAssetsException exception)
        { Editor.Notify("ZIPを書き出せません。欠落素材：\n" + string.Join("\n", exception.Missing)); }
        catch (OperationCanceledException) { Editor.Notify("処理を中止しました。既存設定は変更していません。"); }
        catch (Exception exception) when (App.IsOperational(exception))
        { Editor.Notify(exception.Message); App.ReportOperational(exception); }
    }

    /// <summary>
    /// When the owner is MainWindow, the save runs through its session wrapper, and this method
    /// then waits for main.PlaybackReady, so callers continue only after playback has caught up.
    /// The confirmation snapshot is passed on to Editor.SaveAsync unchanged.
    /// </summary>
    private async Task Save(SettingsSnapshot? confirmation = null)
    {
        if (Owner is MainWindow main)
        {
            var saved = await main.Session.SaveAsync(() => Editor.SaveAsync(confirmation));
            Saved?.Invoke(saved);
            await main.PlaybackReady;
        }
        else
        {
            Saved?.Invoke(await Editor.SaveAsync(confirmation));
        }
    }
    /// <summary>
    /// Returns true only when a save completed. On a conflict, the interaction's answer decides
    /// what happens: "reload" discards the edits and reports false; "overwrite" saves again with
    /// the latest snapshot as confirmation; any other answer keeps the edits unsaved. A second
    /// conflict during the overwrite also returns false. Exceptions other than
    /// SettingsConflictException go to the caller, normally Execute.
    /// </summary>
    public async Task<bool> TrySaveAsync()
    {
        try
        {
            await Save();
            return true;
        }
        catch (SettingsConflictException conflict)
        {
            switch (interaction.Conflict(conflict))
            {
                case "reload":
                    await Editor.ReloadAsync();
                    return false;
                case "overwrite":
                    try
                    {
                        await Save(conflict.Latest);
                        return true;
                    }
                    catch (SettingsConflictException)
                    {
                        Editor.Notify("確認後に別の保存がありました。再度保存して競合を確認してください。");
                        return false;
                    }
                default:
                    Editor.Notify("保存せずに編集を保持しています。");
                    return false;
            }
        }
    }

    private async void Save_Click(object sender, RoutedEventArgs e) => await Execute(TrySaveAsync);
    /// <summary>
    /// closeApproved is set only after TrySaveAsync returns true, so a failed or declined save
    /// leaves the window open without a second prompt from Window_Closing.
    /// </summary>
    private async void SaveClose_Click(object sender, RoutedEventArgs e)
        => await Execute(async () => { if (await TrySaveAsync()) { closeApproved = true; Close(); } });

    private async void Restart_Click(object sender, RoutedEventArgs e)
        => await Execute(async () =>
        {
            if (await TrySaveAsync())
            {
                closeApproved = true;
                Close();
                // The restart is requested only after the save succeeded and this window has been
                // closed.
                if (Owner is MainWindow main) main.RestartAfterSettings();
            }
        });

    private async void Cancel_Click(object sender, RoutedEventArgs e)
        => await Execute(async () =>
        {
            // Confirmation is asked only when the editor reports changes; an unchanged editor is
            // cancelled and closed directly.
            if (Editor.HasChanges && !interaction.Confirm("未保存の変更と仮インポートを破棄して、設定画面を閉じますか？", "変更を破棄して設定画面を閉じる"))
                return;
            await Editor.CancelAsync();
            closeApproved = true;
            Close();
        });

    private async void Reload_Click(object sender, RoutedEventArgs e)
        => await Execute(async () =>
            { if (!Editor.HasChanges || interaction.Confirm("この画面の未保存編集と仮インポートを破棄し、共有フォルダの最新設定を読み込みますか？", "実行する")) await Editor.ReloadAsync(); });

    /// <summary>
    /// This is a plain Close, so Window_Closing still asks for confirmation when there are unsaved
    /// changes.
    /// </summary>
    private void DiscardClose_Click(object sender, RoutedEventArgs e) => Close();

    private void BgmPlaylist_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateBgmButtons();

    /// <summary>
    /// The buttons are enabled from the selected playlist index. For example, with 3 items, index 0
    /// enables Remove and Down; index 2 enables Remove and Up; index -1 disables all three. It
    /// returns early when the named controls are not assigned yet, which can happen if a selection
    /// event fires while the XAML is still loading.
    /// </summary>
    private void UpdateBgmButtons()
    {
        if (BgmPlaylistList is null) return;
        int index = Editor.Selected?.SelectedPlaylistIndex ?? -1;
        int count = Editor.Selected?.PlaylistItems.Count ?? 0;
        BgmRemoveButton.IsEnabled = index >= 0 && index < count;
        BgmUpButton.IsEnabled = index > 0 && index < count;
        BgmDownButton.IsEnabled = index >= 0 && index < count - 1;
    }

    private void BgmRemove_Click(object sender, RoutedEventArgs e)
    { Editor.Selected?.RemoveSelectedPlaylistItem(); UpdateBgmButtons(); }
    private void BgmUp_Click(object sender, RoutedEventArgs e)
    { Editor.Selected?.MoveSelectedPlaylistItem(-1); UpdateBgmButtons(); }
    private void BgmDown_Click(object sender, RoutedEventArgs e)
    { Editor.Selected?.MoveSelectedPlaylistItem(1); UpdateBgmButtons(); }

    /// <summary>
    /// e.Cancel is set before the first await, because WPF reads it as soon as this async void
    /// handler yields. While an operation is busy, the close is refused and the operation is
    /// cancelled, so the user has to close again afterwards.
    /// </summary>
    private async void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (closeApproved) return;
        e.Cancel = true;
        if (Editor.IsBusy)
        {
            operation?.Cancel();
            Editor.Notify("処理の中止を待ってから、もう一度閉じてください。");
            return;
        }
        if (Editor.HasChanges && !interaction.Confirm(
            "設定画面に保存されていない変更があります。このまま閉じると、変更と仮インポート素材は破棄されます。",
            "変更を破棄して設定画面を閉じる")) return;
        // Yielding lets the current closing sequence unwind before Close is called again. WPF does
        // not allow Close while the window is already closing.
        await Dispatcher.Yield(DispatcherPriority.Background);
        await Execute(async () =>
        {
            await Editor.CancelAsync();
            closeApproved = true;
            Close();
        });
    }
    private void Stop_Click(object sender, RoutedEventArgs e) => operation?.Cancel();
    /// <summary>
    /// Calls made while an operation is running return without doing anything. The finally block
    /// disposes the token source, clears the field and disables Stop, whether the action succeeds,
    /// fails or is cancelled.
    /// </summary>
    private async Task Package(Func<CancellationToken, Task> action)
    {
        if (operation is not null) return;
        operation = new CancellationTokenSource();
        StopButton.IsEnabled = true;
        try { await action(operation.Token); }
        finally { operation.Dispose(); operation = null; StopButton.IsEnabled = false; }
    }
    private async void Import_Click(object sender, RoutedEventArgs e)
        => await Execute(async () => { var files = interaction.OpenFiles("zip", false); if (files.Length > 0) await Package(token => Editor.ImportAsync(files[0], ScreenMetrics.Work(this), token)); });

    private async void Export_Click(object sender, RoutedEventArgs e)
        => await Execute(async () =>
        {
            // The suggested file name is the selected mode's name, or "mode" when no mode is
            // selected. The overwrite flag is decided here and passed to ExportAsync.
            string? file = interaction.SaveFile(Editor.Selected?.Name ?? "mode");
            if (file is null) return;
            bool overwrite = File.Exists(file);
            if (overwrite && !interaction.Confirm("同名のZIPがあります。検証に成功した後で置き換えますか？", "実行する")) return;
            await Package(token => Editor.ExportAsync(file, overwrite, token));
        });
    private void Add_Click(object sender, RoutedEventArgs e) => Ui(() => Editor.Add());
    private void Duplicate_Click(object sender, RoutedEventArgs e) => Ui(() => Editor.Duplicate());
    private void Rename_Click(object sender, RoutedEventArgs e)
    {
        // The first details tab is selected first, so the name box is on the visible tab before it
        // takes focus.
        DetailsTabs.SelectedIndex = 0;
        ModeNameBox.Focus();
        ModeNameBox.SelectAll();
    }
    private void Delete_Click(object sender, RoutedEventArgs e)
        => Ui(() =>
        {
            bool active = Owner is MainWindow main
                && main.ViewModel.ActiveMode?.Id == Editor.Selected?.Id;
            if (interaction.Confirm((active ? "現在使用中のモードです。保存時に残るモードへ切り替えます。\n" : "") + "選択したモードを削除しますか？素材ファイルは削除しません。", "実行する")) Editor.Delete();
        });
    /// <summary>
    /// Synchronous counterpart of Execute: exceptions accepted by App.IsOperational are shown, but
    /// not reported.
    /// </summary>
    private void Ui(Action action) { try { action(); } catch (Exception exception) when (App.IsOperational(exception)) { Editor.Notify(exception.Message); } }
    private void MoveLeft_Click(object sender, RoutedEventArgs e) => Move(-1);
    private void MoveRight_Click(object sender, RoutedEventArgs e) => Move(1);
    /// <summary>
    /// Moves the selected mode one place by reordering it against its neighbour. For example, index
    /// 2 with offset -1 reorders against the mode at index 1; at either end the target index is out
    /// of range and nothing happens.
    /// </summary>
    private void Move(int offset) => Ui(() =>
    {
        var current = Editor.Selected;
        if (current is null) return;
        int index = Editor.Modes.IndexOf(current) + offset;
        if (index >= 0 && index < Editor.Modes.Count) Editor.Reorder(current.Id, Editor.Modes[index].Id);
    });
    private void Browse_Click(object sender, RoutedEventArgs e) => Ui(() =>
    {
        var mode = Editor.Selected; if (mode is null) return;
        // Each browse button's Tag holds a ModeEditor property name. The name selects the file
        // category, the start folder under the media root, whether several files may be picked,
        // and which property receives the result through reflection.
        string name = ((Button)sender).Tag!.ToString()!;
        string category = name == nameof(ModeEditor.MediaPath) ? "media" :
            name == nameof(ModeEditor.BrowserPath) ? "browser" : "audio";
        string? folder = name switch { nameof(ModeEditor.MediaPath) => "images",
            nameof(ModeEditor.ChimePath) => "chime", nameof(ModeEditor.Playlist) => "bgm", _ => null };
        string mediaRoot = Owner is MainWindow main ? main.ViewModel.PortableRoot : AppContext.BaseDirectory;
        string? initial = folder is null ? null :
            Path.Combine(mediaRoot, "media", folder);
        // When the images folder does not exist, the dialog starts in a sibling "image" folder if
        // that one exists.
        if (name == nameof(ModeEditor.MediaPath) && initial is not null && !Directory.Exists(initial))
        {
            string legacy = Path.Combine(mediaRoot, "media", "image");
            if (Directory.Exists(legacy)) initial = legacy;
        }
        var files = interaction.OpenFiles(category, name == nameof(ModeEditor.Playlist), initial);
        if (files.Length == 0) return;
        // Playlist files are appended to the playlist, while any other property is set to the
        // first chosen file.
        if (name == nameof(ModeEditor.Playlist)) mode.AddPlaylistItems(files);
        else typeof(ModeEditor).GetProperty(name)!.SetValue(mode, files[0]);
    });
    private void Color_Click(object sender, RoutedEventArgs e) => Ui(() =>
    {
        var mode = Editor.Selected; if (mode is null) return;
        var property = typeof(ModeEditor).GetProperty(((Button)sender).Tag!.ToString()!)!;
        // The property's current value is passed to the color dialog as its starting value, and a
        // null reply leaves the property unchanged.
        var replacement = interaction.Color(property.GetValue(mode)!.ToString()!);
        if (replacement is not null) property.SetValue(mode, replacement);
    });
    private void ApplyPreset_Click(object sender, RoutedEventArgs e)
    { if (PresetList.SelectedItem is ThemePreset preset) Editor.Selected?.ApplyPreset(preset); }
    private void SavePreset_Click(object sender, RoutedEventArgs e) => Ui(() =>
    {
        // An empty or whitespace text box asks for a name instead, and an empty or cancelled reply
        // aborts the save.
        string name = PresetName.Text; if (string.IsNullOrWhiteSpace(name))
        {
            name = interaction.Name("新しい配色") ?? "";
            if (name.Length == 0) return;
        }
        // Names are compared case-insensitively, so "Dark" and "dark" count as the same preset and
        // replacing one needs confirmation.
        bool replacing = Editor.Presets.Any(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (replacing && !interaction.Confirm("同名のプリセットを作業コピー内で上書きしますか？ディスクへの確定は上部の保存が必要です。", "実行する")) return;
        Editor.SavePreset(name, replacing);
    });
    private void DeletePreset_Click(object sender, RoutedEventArgs e) => Ui(() =>
    { if (PresetList.SelectedItem is ThemePreset preset && interaction.Confirm("プリセットを削除しますか？各モードへ適用済みの色は残ります。", "実行する")) Editor.DeletePreset(preset.Id); });
    private void AutoLayout_Click(object sender, RoutedEventArgs e) => Ui(() =>
    { var mode = Editor.Selected; if (mode is not null) mode.SetLayout(LayoutPolicy.Auto(mode.ReadLayout(), ScreenMetrics.Work(this))); });
    private void CaptureLayout_Click(object sender, RoutedEventArgs e)
    { if (Owner is MainWindow main) Editor.Selected?.SetLayout(main.CaptureLayout()); }
    private void CopySelected_Click(object sender, RoutedEventArgs e) => Ui(() =>
        Editor.CopyLayout(CopyTargets.SelectedItems.Cast<ModeEditor>().Select(mode => mode.Id).ToArray()));
    private void CopyAll_Click(object sender, RoutedEventArgs e) => Ui(() =>
        Editor.CopyLayout(Editor.Modes.Select(mode => mode.Id).ToArray()));
    private void Tabs_MouseDown(object sender, MouseButtonEventArgs e)
    {
        dragStart = e.GetPosition(ModeTabs);
        // The press position and the mode whose tab item is under the pointer are recorded. The
        // mode is null when the press lands outside any item.
        dragMode = (ItemsControl.ContainerFromElement(ModeTabs, e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext as ModeEditor;
    }
    private void Tabs_MouseMove(object sender, MouseEventArgs e)
    {
        var point = e.GetPosition(ModeTabs);
        // A drag starts only after the pointer moves past the system drag thresholds with the left
        // button held. dragMode is cleared first so the same press cannot start a second drag, and
        // the payload is the mode's Guid under a custom format.
        if (e.LeftButton == MouseButtonState.Pressed && dragMode is not null
            && (Math.Abs(point.X - dragStart.X) > SystemParameters.MinimumHorizontalDragDistance
            || Math.Abs(point.Y - dragStart.Y) > SystemParameters.MinimumVerticalDragDistance))
        { var id = dragMode.Id; dragMode = null; DragDrop.DoDragDrop(ModeTabs, new DataObject("cwc.mode", id), DragDropEffects.Move); }
    }
    private void Tabs_DragOver(object sender, DragEventArgs e)
    { e.Effects = e.Data.GetDataPresent("cwc.mode") ? DragDropEffects.Move : DragDropEffects.None; e.Handled = true; }
    private void Tabs_Drop(object sender, DragEventArgs e) => Ui(() =>
    {
        // Drops without a Guid in the custom format are ignored, as are drops that do not land on
        // a tab item.
        if (e.Data.GetData("cwc.mode") is not Guid source) return;
        if ((ItemsControl.ContainerFromElement(ModeTabs, e.OriginalSource as DependencyObject) as ListBoxItem)?.DataContext is ModeEditor target)
            Editor.Reorder(source, target.Id);
    });
    private void Mode_Changed(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from nested selectors, so only events raised by ModeTabs
        // itself refresh the theme and scroll.
        if (ReferenceEquals(e.OriginalSource, ModeTabs)) { RefreshTheme(); RestoreScroll(); }
    }
    /// <summary>
    /// Tag of the selected details tab, falling back to "basic" when no tab or tag is present.
    /// </summary>
    private string Section => (DetailsTabs.SelectedItem as TabItem)?.Tag?.ToString() ?? "basic";
    private void Detail_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ReferenceEquals(e.OriginalSource, DetailsTabs))
        { previousSection = Section; RestoreScroll(); }
    }
    private void EditorScroll_Changed(object sender, ScrollChangedEventArgs e)
    {
        // Scroll changes are recorded only for the viewer the handler is attached to, not for
        // nested viewers whose events bubble up. They are skipped during a restore and stored per
        // mode and per section.
        if (!restoringScroll && ReferenceEquals(e.OriginalSource, sender)
            && Editor.Selected is { } mode && sender is ScrollViewer viewer)
            mode.ScrollOffsets[previousSection] = viewer.VerticalOffset;
    }
    private void RestoreScroll()
    {
        if (DetailsTabs is null) return;
        // The restore is deferred to Loaded priority so the newly selected tab's content exists
        // and has been laid out before it is scrolled. The layout passes until then, and the
        // restore's own, run under the flag, so they don't overwrite the stored offsets.
        restoringScroll = true;
        Dispatcher.InvokeAsync(() =>
        {
            if ((DetailsTabs.SelectedItem as TabItem)?.Content is ScrollViewer viewer
                && Editor.Selected is { } mode)
            {
                // A section with no stored offset scrolls to 0, which is the top.
                viewer.ScrollToVerticalOffset(mode.ScrollOffsets.GetValueOrDefault(Section));
                viewer.UpdateLayout();
            }
            restoringScroll = false;
        }, DispatcherPriority.Loaded);
    }
    /// <summary>
    /// Built once when the type is initialized, as family source names sorted case-insensitively in
    /// the current culture; fonts installed later do not appear.
    /// </summary>
    public static IReadOnlyList<string> InstalledFonts { get; } =
        Fonts.SystemFontFamilies.Select(font => font.Source).Order(StringComparer.CurrentCultureIgnoreCase).ToArray();
}
