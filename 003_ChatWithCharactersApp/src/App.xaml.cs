/*
 * Starts the WPF application: it checks write access, opens the portable log, loads settings
 * (showing a startup window on first start), then shows the main window. Command-line flags can
 * turn the run into a diagnostic smoke run, which shows no message boxes, writes evidence files to
 * the Diagnostics folder and ends with a numeric exit code. UI-thread and unobserved task
 * exceptions both reach Fatal, which runs once, cleans up the main window and exits with code 30.
 * Every handler shares the log field through TryLog, so nothing is logged until the log exists.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using ChatWithCharacters.Core;
using ChatWithCharacters.Presentation;
using ChatWithCharacters.Storage;
using ChatWithCharacters.Windows;

namespace ChatWithCharacters.App;

public partial class App : Application
{
    /// <summary>
    /// Stays null until OnStartup has verified write access, so TryLog calls made earlier do
    /// nothing; OnExit disposes it.
    /// </summary>
    private PortableLog? log;
    /// <summary>
    /// Re-entry guard: a second failure that arrives while cleanup is awaited returns at once, so
    /// cleanup and Shutdown happen only once.
    /// </summary>
    private bool faulting;
    /// <summary>
    /// Copied from smokeRun; chooses between writing diagnostic files and showing message boxes in
    /// both Fatal and the startup catch.
    /// </summary>
    private bool diagnosticRun;

    private async void Fatal(Exception error, string origin)
    {
        if (faulting) return;
        faulting = true;
        TryLog("application.fatal", error);
        // Cleanup runs only when the main window is a MainWindow; during the first-start
        // StartupWindow phase it is skipped.
        try { if (MainWindow is MainWindow window) await window.FaultCleanupAsync(); }
        catch (Exception cleanup) { TryLog("cleanup.failed", cleanup); }

        // If the Diagnostics folder does not exist yet, the write fails with an IOException, which
        // the filter below swallows.
        if (diagnosticRun) try
        {
            string root = PortablePaths.FromApplicationDirectory(AppContext.BaseDirectory).Diagnostics;
            File.WriteAllText(Path.Combine(root, "fatal-diagnostic.json"),
                JsonSerializer.Serialize(new { Origin = origin, CrashDump = false, ProcessId = Environment.ProcessId }));
        }
        catch (Exception reportFailure)
            when (reportFailure is IOException or UnauthorizedAccessException) { }

        // Interactive runs get a blocking dialog before exit; diagnostic runs exit without one.
        if (!diagnosticRun) MessageBox.Show("予期しないエラーのため終了します。未保存の編集は保存されていません。ログをご確認ください。", "Chat with Characters", MessageBoxButton.OK, MessageBoxImage.Error);
        Shutdown(30);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        StartupWindow? startup = null;
        base.OnStartup(e);
        // Flags match only as exact, case-sensitive arguments.
        bool uiSmoke = e.Args.Contains("--ui-smoke-test", StringComparer.Ordinal);
        bool restartSmoke = e.Args.Contains("--ui-restart-test", StringComparer.Ordinal);
        bool enduranceSmoke = e.Args.Contains("--stage7-smoke-test", StringComparer.Ordinal);
        bool relocationSmoke = e.Args.Contains("--stage8-smoke-test", StringComparer.Ordinal);
        bool mediaSmoke = e.Args.Contains("--media-smoke-test", StringComparer.Ordinal);
        bool sessionSmoke = e.Args.Contains("--session-smoke-test", StringComparer.Ordinal);
        bool peerSmoke = e.Args.Contains("--session-peer-test", StringComparer.Ordinal);
        bool uiFault = e.Args.Contains("--fault-ui-test", StringComparer.Ordinal);
        bool taskFault = e.Args.Contains("--fault-task-test", StringComparer.Ordinal);
        // Any recognized flag, or a plain --smoke-test, makes this a diagnostic run.
        bool smokeRun = relocationSmoke || enduranceSmoke || uiSmoke || restartSmoke || mediaSmoke
            || sessionSmoke || peerSmoke || uiFault || taskFault
            || e.Args.Contains("--smoke-test", StringComparer.Ordinal);
        diagnosticRun = smokeRun;
        // Marking the exception handled keeps WPF from ending the process before Fatal has run
        // cleanup.
        DispatcherUnhandledException += (_, error) =>
        {
            error.Handled = true;
            Fatal(error.Exception, "ui");
        };
        // This event is raised on the finalizer thread, so Fatal is queued onto the UI dispatcher.
        TaskScheduler.UnobservedTaskException += (_, error) =>
        {
            error.SetObserved();
            Dispatcher.BeginInvoke(() => Fatal(error.Exception, "task"));
        };
        // Only logs here, because this handler cannot stop the process from ending.
        AppDomain.CurrentDomain.UnhandledException += (_, error) => TryLog("domain.fatal", error.ExceptionObject as Exception);
        try
        {
            var paths = PortablePaths.FromApplicationDirectory(AppContext.BaseDirectory);
            // Runs before the log is created, so if it throws, the catch below has no log to write
            // to.
            WriteAccessProbe.Verify(paths);
            if (smokeRun) Directory.CreateDirectory(paths.Diagnostics);
            log = new(paths, Guid.NewGuid());
            TryLog("startup.begin");
            // A missing settings.json in the portable root counts as a first start.
            bool firstStart = !File.Exists(Path.Combine(paths.Root, "settings.json"));
            if (firstStart && !smokeRun)
            {
                // Explicit shutdown mode keeps the app alive when the startup window closes, until
                // the main window takes over.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                startup = new();
                MainWindow = startup;
                startup.Show();
            }
            SettingsSnapshot settings;
            try { settings = await LoadStartupSettingsAsync(paths, firstStart, startup); }
            finally
            {
                // The finally closes the startup window even when loading fails, and clears
                // MainWindow so a later Fatal does not use the closed window.
                if (startup is not null)
                {
                    startup.Close();
                    if (ReferenceEquals(MainWindow, startup)) MainWindow = null;
                }
            }
            TryLog(settings.ReadOnly ? "settings.readonly" : "settings.loaded");
            // A failed log trim is only logged; startup goes on.
            try { await log.TrimAsync(); }
            catch (Exception trim) when (trim is IOException or UnauthorizedAccessException) { TryLog("logs.trim.failed", trim); }
            var model = new MainViewModel(paths, settings);
            // Smoke runs disable automatic updates, and the media and fault runs also disable
            // open-complete.
            var window = new MainWindow(model, enableAutomaticUpdates: !smokeRun,
                enableOpenComplete: !mediaSmoke && !uiFault && !taskFault);
            if (mediaSmoke) window.Topmost = true;
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            if (smokeRun)
            {
                // Makes sure the scripted run starts only once, however often ContentRendered
                // fires.
                bool started = false;
                window.ContentRendered += async (_, _) =>
                {
                    if (started) return;
                    started = true;
                    // The exception is thrown inside a queued dispatcher action, so it takes the
                    // DispatcherUnhandledException path and ends in Fatal with origin "ui".
                    if (uiFault) Dispatcher.BeginInvoke(new Action(() => throw new Exception("Injected UI diagnostic failure.")));
                    else if (taskFault) await TriggerUnobservedFailure();
                    else await Dispatcher.InvokeAsync(async () =>
                    {
                        // The else-if order decides which run wins when several flags are given;
                        // for example, --stage8-smoke-test together with --ui-smoke-test runs only
                        // RelocationSmoke.
                        if (relocationSmoke || enduranceSmoke || uiSmoke || restartSmoke || mediaSmoke || sessionSmoke || peerSmoke)
                        {
                            try
                            {
                                if (relocationSmoke) await RelocationSmoke.RunAsync(window, paths);
                                else if (enduranceSmoke) await EnduranceSmoke.RunAsync(window, paths);
                                else if (sessionSmoke) await SessionSmoke.RunAsync(window, paths);
                                else if (peerSmoke) await SessionSmoke.PeerAsync(window, paths);
                                else if (mediaSmoke) await MediaSmoke.RunAsync(window, paths);
                                else if (restartSmoke) await UiSmoke.RunRestartAsync(window, paths);
                                else await UiSmoke.RunAsync(window, paths);
                                // Success exits with 0; a thrown failure is logged, written to
                                // ui-error.txt and exits with 22.
                                window.PrepareDiagnosticExit();
                                Shutdown(0);
                            }
                            catch (Exception smokeFailure)
                            {
                                TryLog("ui.diagnostic.failed", smokeFailure);
                                File.WriteAllText(Path.Combine(paths.Diagnostics, "ui-error.txt"), smokeFailure.ToString());
                                window.PrepareDiagnosticExit();
                                Shutdown(22);
                            }
                        }
                        else CompleteSmokeTest(window, paths, settings);
                    }).Task.Unwrap();
                };
            }
            window.Show();
            startup = null;
        }
        catch (Exception error)
        {
            TryLog("startup.failed", error);
            // The directory is created here because the failure may have come before it was
            // created for the smoke run.
            if (diagnosticRun)
            {
                try
                {
                    var paths = PortablePaths.FromApplicationDirectory(AppContext.BaseDirectory);
                    Directory.CreateDirectory(paths.Diagnostics);
                    File.WriteAllText(Path.Combine(paths.Diagnostics, "startup-error.txt"), error.ToString());
                }
                catch (Exception reportFailure) when (reportFailure is IOException or UnauthorizedAccessException) { }
            }
            if (!diagnosticRun)
                MessageBox.Show(error.Message, "Chat with Characters", MessageBoxButton.OK,
                    MessageBoxImage.Error);
            // Any startup failure exits with code 20.
            Shutdown(20);
        }
    }

    /// <summary>On first start, retries for up to thirty seconds while another
    /// start still holds the settings.</summary>
    private static async Task<SettingsSnapshot> LoadStartupSettingsAsync(
        PortablePaths paths, bool firstStart, StartupWindow? startup)
    {
        var repository = new SettingsRepository(paths);
        // Only a TimeoutException during first start is retried, every 250 ms until 30 seconds
        // have passed, which is about 120 attempts. After that, or on a normal start, the
        // exception reaches OnStartup's catch.
        DateTimeOffset deadline = DateTimeOffset.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            try { return await repository.LoadAsync(); }
            catch (TimeoutException) when (firstStart && DateTimeOffset.UtcNow < deadline)
            {
                startup?.WaitingForAnotherStart();
                await Task.Delay(250);
            }
        }
    }

    /// <summary>
    /// Not inlining keeps the Task in this short frame, so the caller holds only a WeakReference
    /// and the collector can finalize the faulted task.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference NewUnobservedFailure() =>
        new(Task.Run(() => throw new Exception("Injected Task diagnostic failure.")));

    /// <summary>Creates a real Task exception, lets the finalizer prove that
    /// nobody observed it, then exits with a diagnostic-only code.</summary>
    private static async Task TriggerUnobservedFailure()
    {
        var reference = NewUnobservedFailure();
        // Forty rounds of about 100 ms of collection and finalization. If the finalizer raises
        // UnobservedTaskException in that time, Fatal exits with 30 first; otherwise the run exits
        // with 23.
        for (int attempt = 0; attempt < 40; attempt++)
        {
            await Task.Delay(100);
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }
        Current.Shutdown(23);
        // Keeps the WeakReference object reachable until after shutdown is requested; it does not
        // keep the task alive.
        GC.KeepAlive(reference);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Disposes the log if startup got far enough to create it.
        log?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Writes only the exception's type name, or an empty string, and never its message; logging
    /// failures caused by IO or access problems are ignored.
    /// </summary>
    private void TryLog(string code, Exception? error = null)
    {
        try { log?.Write(code, error?.GetType().FullName ?? ""); }
        catch (Exception logFailure) when (logFailure is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>A visible boundary may absorb expected operation failures.
    /// Programming or fatal runtime failures keep propagating to Fatal.</summary>
    public static bool IsOperational(Exception error) =>
        error is IOException or UnauthorizedAccessException or ArgumentException
            or InvalidOperationException or SettingsValidationException or ModePackageException
            or UnsupportedSettingsException or SettingsConflictException or TimeoutException
            or OperationCanceledException or FormatException;

    /// <summary>
    /// Static entry for other code; does nothing when Current is not this App type.
    /// </summary>
    public static void ReportOperational(Exception error) =>
        (Current as App)?.TryLog("operation.failed", error);

    /// <summary>
    /// Evidence for the plain smoke run: a screenshot to window.png, then startup.json with paths,
    /// runtime details, window size and a settings summary.
    /// </summary>
    private void CompleteSmokeTest(MainWindow window, PortablePaths paths, SettingsSnapshot settings)
    {
        try
        {
            Directory.CreateDirectory(paths.Diagnostics);
            UiSmoke.Capture(window, Path.Combine(paths.Diagnostics, "window.png"));
            var evidence = new
            {
                Started = true,
                BuildStage = ReleaseInfo.BuildStage,
                ReleaseInfo.Version,
                paths.Root,
                ApplicationDirectory = AppContext.BaseDirectory,
                RuntimeDirectory = RuntimeDiagnostics.RuntimeDirectory,
                RuntimeDiagnostics.Framework,
                RuntimeDiagnostics.Architecture,
                RuntimeDiagnostics.OperatingSystem,
                CurrentDirectory = Environment.CurrentDirectory,
                WithinSelection = true,
                window.ActualWidth,
                window.ActualHeight,
                At = DateTimeOffset.UtcNow,
                ProcessId = Environment.ProcessId,
                ModeCount = settings.Data.Modes.Count,
                ModeOrder = settings.Data.Global.ModeOrder,
                settings.Data.Global.SchemaVersion,
                ReadOnly = settings.ReadOnly,
                settings.Warnings,
            };
            File.WriteAllText(Path.Combine(paths.Diagnostics, "startup.json"),
                JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }));
            // Writing both files successfully exits with 0; any exception in this block exits with
            // 21.
            window.PrepareDiagnosticExit();
            Shutdown(0);
        }
        catch (Exception) { Shutdown(21); }
    }
}
