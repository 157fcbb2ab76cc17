/*
 * Runs an endurance smoke test against a live main window and writes JSON and PNG diagnostics
 * under the diagnostics folder. It first checks the browser controller against a missing
 * executable. It then drives a settings window through clipboard copy, retry cancellation, notice
 * timing and layout preview edits, using a ClipboardDouble in place of the real clipboard. Next it
 * reapplies rotating media, theme and BGM settings for 60 ten-second cycles, opening and closing
 * settings each time. Weak references and quiescent process samples taken every tenth cycle detect
 * retained windows, bitmaps, memory and handles. Every check throws on failure, so the final
 * report is only written if all checks passed.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using ChatWithCharacters.Core;
using ChatWithCharacters.Presentation;
using ChatWithCharacters.Storage;
using ChatWithCharacters.Windows;

namespace ChatWithCharacters.App;

internal static class EnduranceSmoke
{
    /// <summary>
    /// Stands in for the clipboard: it counts every attempt, and when Available is false it leaves
    /// Text unchanged and reports failure, so the code can push the settings window into its retry
    /// path.
    /// </summary>
    private sealed class ClipboardDouble : IClipboardBackend
    {
        public int Attempts;
        public bool Available = true;
        public string Text = "";

        public Task<bool> CopyAsync(string text, CancellationToken token)
        {
            // A cancelled token throws before Attempts is incremented, so cancelled retries are
            // not counted.
            token.ThrowIfCancellationRequested();
            Attempts++;
            if (Available) Text = text;
            return Task.FromResult(Available);
        }
    }

    /// <summary>
    /// Throws with the reason as the message, which aborts the whole run at the first failed
    /// condition.
    /// </summary>
    private static void Require(bool condition, string reason)
    {
        if (!condition) throw new InvalidOperationException(reason);
    }

    /// <summary>
    /// Queues an empty action at Background priority so that queued higher-priority dispatcher work
    /// such as layout, rendering and binding runs first, then waits 80 ms for short timers.
    /// </summary>
    private static async Task Settle()
    {
        await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        await Task.Delay(80);
    }

    /// <summary>
    /// Raises ClickEvent directly on the named button, so no mouse input or hit testing is
    /// involved, and the cast throws if the name is not a Button.
    /// </summary>
    private static void Click(SettingsWindow window, string name) => ((Button)window.FindName(name)).RaiseEvent(new(Button.ClickEvent));
    private static void Section(SettingsWindow window, string tag)
    {
        var tabs = (TabControl)window.FindName("DetailsTabs");
        // Single throws unless exactly one tab carries the tag, so a renamed or duplicated tab tag
        // stops the run here.
        tabs.SelectedItem = tabs.Items.Cast<TabItem>().Single(item => object.Equals(item.Tag, tag));
    }

    /// <summary>
    /// NoInlining keeps the bitmap local in its own frame, so the caller's list is meant to hold
    /// only the weak reference.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RememberBitmap(MainWindow main, List<WeakReference> references)
    {
        if (main.Media.CurrentBitmap is { } bitmap) references.Add(new WeakReference(bitmap));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static async Task<(WeakReference Window, WeakReference Preview, ModeEditor Editor)> OpenClose(MainWindow main)
    {
        var editor = await main.ViewModel.OpenSettingsAsync();
        var window = new SettingsWindow(main, editor, new UiSmoke.Decisions(), new ClipboardDouble()) { ShowActivated = false };
        window.Show();
        Section(window, "layout");
        await Settle();
        var selected = editor.Selected;
        var references = (new WeakReference(window), new WeakReference(window.FindName("LayoutPreview")), selected);
        window.Close();
        await Settle();
        Require(!window.IsVisible, "Settings did not close.");
        return references;
    }

    public static async Task RunAsync(MainWindow main, PortablePaths paths)
    {
        Directory.CreateDirectory(paths.Diagnostics);
        var results = new List<string>(); ModeSettings original; Guid activeId;

        void Check(string name, bool passed) { Require(passed, name); results.Add(name); }
        // A browser path that does not exist must produce a notice and leave no managed or owned
        // browser; the expected message text is matched literally.
        using (var browser = new BrowserController(Path.Combine(paths.Diagnostics, "missing-browser")))
        {
            string message = "";
            browser.Notice += value => message = value;
            await browser.ApplyAsync(new("custom", Path.Combine(paths.Diagnostics, "not-installed.exe"), "https://chatgpt.com/"), CancellationToken.None, false);
            Check("missing browser gives guidance without adopting existing windows", browser.Managed is null && !browser.IsOwned && message.Contains("見つかりません"));
        }

        var repo = new SettingsRepository(paths);
        var baseline = await repo.LoadAsync();
        await main.ViewModel.StartAsync();
        await main.PlaybackReady;
        var clipboard = new ClipboardDouble();
        var editor = await main.ViewModel.OpenSettingsAsync();
        var settings = new SettingsWindow(main, editor, new UiSmoke.Decisions(), clipboard);
        settings.Show();
        Section(settings, "browser");
        await Settle();
        original = editor.Selected.ToMode();
        // The prompt is changed only in the draft, and the repository is reloaded below to prove
        // the copy did not save it.
        editor.Selected.Prompt = "unsaved diagnostic prompt";
        Click(settings, "CopyDraftButton");
        await settings.DraftCopyReady;
        Check("settings copies selected unsaved prompt without saving", clipboard.Text == editor.Selected.Prompt &&
            (await repo.LoadAsync()).Data.Modes.Single(m => m.Id == original.Id).Prompt == original.Prompt);
        Check("settings successful copy displays themed large notification", ((Border)settings.FindName("DraftNotice")).Visibility == Visibility.Visible);
        UiSmoke.Capture(settings, Path.Combine(paths.Diagnostics, "stage7-draft-notice.png"));
        var noticeWatch = Stopwatch.StartNew();
        // Polls for up to 6 seconds; the elapsed time when the notice disappears must fall between
        // 3.5 and 5.5 seconds.
        while (((Border)settings.FindName("DraftNotice")).Visibility == Visibility.Visible && noticeWatch.Elapsed.TotalSeconds < 6)
            await Task.Delay(50);
        Check("settings notification expires after approximately four seconds",
            noticeWatch.Elapsed.TotalSeconds is >= 3.5 and < 5.5);
        // With the clipboard unavailable, one click must make exactly five attempts, show no
        // notice, and set an editor message containing the expected text.
        clipboard.Available = false;
        int attempts = clipboard.Attempts;
        Click(settings, "CopyDraftButton");
        await settings.DraftCopyReady;
        Check("busy clipboard retries five times with no success notification", clipboard.Attempts - attempts == 5 &&
            ((Border)settings.FindName("DraftNotice")).Visibility == Visibility.Collapsed &&
            editor.Message.Contains("クリップボード"));
        // The selection switches while the retry is pending, and attempts are still counted from
        // the same start: the first round added 5, so a total below 10 means the second round
        // stopped before making all five attempts.
        Click(settings, "CopyDraftButton");
        editor.Selected = editor.Modes.First(m => m.Id != original.Id);
        await settings.DraftCopyReady;
        Check("switching selected draft cancels pending clipboard retry", clipboard.Attempts - attempts < 10 &&
            ((Border)settings.FindName("DraftNotice")).Visibility == Visibility.Collapsed);
        editor.Selected = editor.Modes.Single(m => m.Id == original.Id);
        Section(settings, "layout");
        await Settle();
        var preview = (LayoutPreview)settings.FindName("LayoutPreview");
        editor.Selected.SetLayout(new(20, 20, 900, 600, false, 0.35, 120));
        await Settle();
        var before = editor.Selected.ReadLayout();
        // Each gesture uses a positive delta except bgm, where a vertical delta of -8 is expected
        // to raise BgmHeight.
        preview.Drag("move", 12, 8); preview.Drag("resize", 15, 8); preview.Drag("split", 12, 0); preview.Drag("bgm", 0, -8);
        var after = editor.Selected.ReadLayout();
        Check("layout preview gestures update position size split and BGM draft",
            after.X > before.X && after.Width > before.Width && after.ImageWidthRatio > before.ImageWidthRatio && after.BgmHeight > before.BgmHeight);
        UiSmoke.Capture(settings, Path.Combine(paths.Diagnostics, "stage7-layout-preview.png"));
        // Non-numeric width text must disable the preview, and a drag while it is disabled must
        // leave the typed text untouched.
        editor.Selected.Width = "unfinished";
        await Settle();
        preview.Drag("move", 10, 10);
        Check("layout preview preserves invalid unfinished numeric input",
            editor.Selected.Width == "unfinished" && !preview.IsEnabled);
        editor.Selected.Width = "900";
        await Settle();
        Check("layout preview resumes when numeric input becomes valid", preview.IsEnabled);
        // Cancel must revert both the layout and the prompt to the values captured from the saved
        // mode.
        await editor.CancelAsync();
        await Settle();
        Check("cancel restores preview and unsaved prompt", editor.Selected.ReadLayout() == original.Layout && editor.Selected.Prompt == original.Prompt.Text);
        settings.Close(); await Settle();

        string folder = Path.Combine(paths.Diagnostics, "stage7-media");
        Directory.CreateDirectory(folder);
        MediaSmoke.Images(folder);
        // If the variable is unset, the fixture names are resolved as relative paths; File.Copy
        // does not overwrite, so a folder left from a previous run makes it throw.
        string fixtureFolder = Environment.GetEnvironmentVariable("CWC_MEDIA_TEST_FIXTURES") ?? "";
        foreach (var name in new[] { "tone.wav", "tone.mp3", "chime.wav", "video.mp4" })
            File.Copy(Path.Combine(fixtureFolder, name), Path.Combine(folder, name));

        activeId = main.ViewModel.ActiveMode.Id;
        // Builds the active mode's template with two-track BGM, a chime, a fixed layout and an
        // empty prompt; each cycle derives from it only the media, theme and play order.
        var mode = baseline.Data.Modes.Single(m => m.Id == activeId) with
        {
            Bgm = new() { Playlist = [Path.Combine(folder, "tone.wav"), Path.Combine(folder, "tone.mp3")], AutoPlay = true, Volume = .025 },
            Chime = new(Path.Combine(folder, "chime.wav"), true, true, 0, .025),
            Layout = new(20, 20, 900, 600, false, .4, 120), Prompt = new("", false, false)
        };
        var references = new List<(WeakReference Window, WeakReference Preview, ModeEditor Editor)>();
        var samples = new List<object>();
        var bitmapReferences = new List<WeakReference>();
        var cycleTrace = new List<object>();
        var watch = Stopwatch.StartNew();
        void Trace(int cycle, string media, string phase)
        {
            // Each call rewrites the whole trace file, so the trace up to the last phase survives
            // if a later Require throws.
            using var process = Process.GetCurrentProcess(); process.Refresh();
            cycleTrace.Add(new {
                Cycle = cycle, Phase = phase, Seconds = watch.Elapsed.TotalSeconds, Media = media,
                Handles = process.HandleCount, Threads = process.Threads.Count, PrivateBytes = process.PrivateMemorySize64,
                main.Media.VideoLoops, main.Media.VideoFrameUpdates, main.Media.PendingVideoResources,
                OpenVoices = main.Audio.OpenBgmVoices, Position = main.Audio.Position.TotalSeconds
            });
            File.WriteAllText(Path.Combine(paths.Diagnostics, "stage7-cycle-trace.json"),
                System.Text.Json.JsonSerializer.Serialize(cycleTrace));
        }
        long baselinePrivate = 0; int baselineHandles = 0;
        Trace(0, "none", "before-loop");
        for (int cycle = 0; cycle < 60; cycle++)
        {
            // The media rotates with cycle % 3, so cycle 4 gives image.png, and the theme and play
            // order alternate with cycle % 2, so the combinations repeat every six cycles.
            string name = cycle % 3 == 0 ? "difference.gif" : cycle % 3 == 1 ? "image.png" : "video.mp4";
            Trace(cycle + 1, name, "before-apply");
            var next = mode with { Media = new(Path.Combine(folder, name), "contain", true, 1), Theme = new(cycle % 2 == 0 ? "light-blue" : "night-blue"), Bgm = mode.Bgm with { PlayOrder = cycle % 2 == 0 ? "shuffle" : "repeat-all" } };
            // Applies settings in memory with a 0.08 s mode fade; only the active mode is replaced
            // and nothing is written to the repository.
            main.ViewModel.ApplySaved(baseline with { Data = baseline.Data with { Global = baseline.Data.Global with { ModeFadeSeconds = .08 },
                Modes = baseline.Data.Modes.Select(item => item.Id == activeId ? next : item).ToArray() } });
            await main.PlaybackReady;
            Trace(cycle + 1, name, "after-playback-ready");
            references.Add(await OpenClose(main));
            Trace(cycle + 1, name, "after-settings-close");
            // The 10-second pause across 60 cycles gives the 600 seconds later required by the
            // ten-minute check.
            await Task.Delay(TimeSpan.FromSeconds(10));
            await main.Audio.WaitForIdleAsync();
            Require(main.Audio.OpenBgmVoices <= 2 && main.Audio.IsPlaying, "Playback stopped or voices accumulated in cycle " + cycle);
            // Only a GIF may hold a timer: expect exactly 1 for difference.gif and 0 for the PNG
            // and the video.
            Require(main.Media.ActiveTimers == (name.EndsWith("gif", StringComparison.Ordinal) ? 1 : 0), "Unexpected GIF timer count.");
            RememberBitmap(main, bitmapReferences);
            Trace(cycle + 1, name, "after-ten-seconds");
            // Native process handles may rise briefly while file decoders are
            // coming online, even if no managed command retains them. Measure
            // bounded-memory behavior in explicit quiescent windows.
            if (cycle % 10 == 9)
            {
                // Runs after cycles 10, 20 and so on up to 60, giving six samples; the handle
                // count is read before playback is stopped so the active figure can be compared
                // with the quiescent one.
                using var activeProcess = Process.GetCurrentProcess();
                activeProcess.Refresh();
                int activeHandles = activeProcess.HandleCount;
                await main.Audio.StopAsync();
                await main.Media.ApplyAsync(new(), false, CancellationToken.None);
                await Task.Delay(500);
                await Settle();
                GC.Collect(); GC.WaitForPendingFinalizers(); await Settle(); GC.Collect();
                Trace(cycle + 1, name, "quiescent");
                using (var process = Process.GetCurrentProcess())
                {
                    // A zero value stands for unset, so the baseline is taken at the first
                    // quiescent sample (cycle 10) and reused afterwards.
                    process.Refresh(); baselinePrivate = baselinePrivate == 0 ? process.PrivateMemorySize64 : baselinePrivate;
                    baselineHandles = baselineHandles == 0 ? process.HandleCount : baselineHandles;
                    samples.Add(new { cycle = cycle + 1, seconds = watch.Elapsed.TotalSeconds, media = name, activeHandles, quiescent = "all-media-and-audio-stopped", privateBytes = process.PrivateMemorySize64, process.HandleCount, windows = references.Count(r => r.Window.IsAlive), previews = references.Count(r => r.Preview.IsAlive) });
                    File.WriteAllText(Path.Combine(paths.Diagnostics, "stage7-progress.json"), System.Text.Json.JsonSerializer.Serialize(new { cycle = cycle + 1, seconds = watch.Elapsed.TotalSeconds, samples }));
                    Require(references.All(r => !r.Window.IsAlive && !r.Preview.IsAlive), "Closed settings or preview is retained: windows=" + references.Count(r => r.Window.IsAlive) + ", previews=" + references.Count(r => r.Preview.IsAlive));
                    // The bounds are 134,217,728 bytes (128 MiB) of private memory and 100 handles
                    // above that first quiescent baseline.
                    Require(process.PrivateMemorySize64 - baselinePrivate < 134_217_728 && process.HandleCount - baselineHandles < 100, "Sustained memory/handle growth exceeded diagnostic bounds.");
                    File.WriteAllText(Path.Combine(paths.Diagnostics, "stage7-progress.json"), System.Text.Json.JsonSerializer.Serialize(new { cycle = cycle + 1, seconds = watch.Elapsed.TotalSeconds, samples }));
                }
            }
        }
        // The editors in references are still strongly held here, so a pass shows the windows were
        // released without their draft models.
        Check("60 settings windows and previews collected while draft models remain alive", references.All(r => !r.Window.IsAlive && !r.Preview.IsAlive));
        Check("ten minute media audio and session apply repetition completed", watch.Elapsed.TotalMinutes >= 10);
        await main.Audio.FadeOutAsync(.1);
        await main.Media.ApplyAsync(new(), false, CancellationToken.None);
        await Settle(); GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect();
        // Stopping audio and clearing media before the forced collections leaves no current
        // bitmap, so every remembered bitmap should then be unreachable.
        Check("replaced bitmap sources collected", bitmapReferences.All(reference => !reference.IsAlive));
        Check("all playback voices and GIF timers stopped", main.Audio.OpenBgmVoices == 0 && !main.Audio.ChimeLoaded && !main.Audio.IsPlaying && main.Media.ActiveTimers == 0);
        foreach (var name in new[] { "image.png", "difference.gif", "video.mp4", "tone.wav", "tone.mp3", "chime.wav" })
            using (new FileStream(Path.Combine(folder, name), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
        Check("all synthetic media file locks released after repetition", true);
        main.PrepareDiagnosticExit(); await Settle();
        Check("session timers released on shutdown", main.SessionTimerCount == 0);
        // Failed is always 0 because any failed check throws before this point; notVerified lists
        // the limits of what this run covers.
        File.WriteAllText(Path.Combine(paths.Diagnostics, "stage7-tests.json"), System.Text.Json.JsonSerializer.Serialize(new {
            passed = results.Count, failed = 0, list = results, seconds = watch.Elapsed.TotalSeconds,
            intendedCycles = 60, samples, complete = false, notVerified = new[] {
                "Ten minutes is not an overnight endurance test",
                "Layout gestures are injected, not physical mouse input",
                "Clipboard backend is injected; real protected clipboard is covered separately",
                "Native memory caches need not return to initial size"
            }
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        // Keeps the list, and with it every editor, reachable until the end of the method.
        GC.KeepAlive(references);
    }
}
