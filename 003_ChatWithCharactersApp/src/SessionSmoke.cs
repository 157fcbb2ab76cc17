using System.Text.Json;
using System.Windows.Interop;
using ChatWithCharacters.Core;
using ChatWithCharacters.Presentation;
using ChatWithCharacters.Storage;
using ChatWithCharacters.Windows;

namespace ChatWithCharacters.App;

/// <summary>Diagnostic harnesses of the running-mode session and of two processes on one portable root.</summary>
internal static class SessionSmoke
{
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Starts the first mode, switches to the second and exits through a real session on the window's audio
    /// and browser. The prompt goes through ClipboardDiagnostic, which puts the user's clipboard back.
    /// </summary>
    public static async Task RunAsync(MainWindow main, PortablePaths paths)
    {
        Directory.CreateDirectory(paths.Diagnostics);
        var settings = await new SettingsRepository(paths).LoadAsync();
        var global = settings.Data.Global;
        using var clipboard = new ClipboardDiagnostic(new WindowInteropHelper(main).Handle);
        UiSmoke.Require(clipboard.Capture(), "The clipboard could not be protected: " + clipboard.Result);
        var session = new ModeSession(main.Audio, main.Browser, new PromptTransfer(clipboard, new PlaybackClock()), openComplete: true);
        var states = new List<string>();
        var notices = new List<string>();
        session.Changed += () => states.Add(session.State.ToString());
        session.Notice += notices.Add;
        await session.StartAsync(settings.Data.Modes[0], global);
        UiSmoke.Require(session.State == SessionState.Running && main.Browser.IsOwned, "Start did not open the mode's own browser window.");
        var copy = clipboard.Result;
        await session.StartAsync(settings.Data.Modes[1], global);
        UiSmoke.Require(session.State == SessionState.Running && main.Browser.IsOwned, "Switch did not keep an owned browser window.");
        await session.ExitAsync(global.ExitFadeSeconds);
        UiSmoke.Require(session.State == SessionState.Closed && !main.Browser.IsOwned && !main.Audio.IsLoaded, "Exit left the browser window or the BGM open.");
        var restored = clipboard.Restore();
        File.WriteAllText(Path.Combine(paths.Diagnostics, "session-tests.json"), JsonSerializer.Serialize(
            new { passed = restored, states, notices, copy, clipboard = clipboard.Result }, Indented));
        UiSmoke.Require(restored, "The user's clipboard was not restored: " + clipboard.Result);
    }

    /// <summary>
    /// The second process on the root of a running one: a save through this window's session succeeds beside
    /// it, and a draft opened before that save reports the conflict instead of overwriting. The name is put back.
    /// </summary>
    public static async Task PeerAsync(MainWindow main, PortablePaths paths)
    {
        Directory.CreateDirectory(paths.Diagnostics);
        var repository = new SettingsRepository(paths);
        var mode = (await repository.LoadAsync()).Data.Modes[0];
        SettingsConflictException? conflict = null;
        await using (var stale = await repository.OpenAsync())
        {
            await using (var peer = await repository.OpenAsync())
            {
                peer.Workspace.Rename(mode.Id, "Peer diagnostic save");
                await main.Session.SaveAsync(() => repository.SaveAsync(peer));
            }
            stale.Workspace.Rename(mode.Id, "Peer stale draft");
            try { await repository.SaveAsync(stale); }
            catch (SettingsConflictException exception) { conflict = exception; }
        }
        await using (var restore = await repository.OpenAsync())
        {
            restore.Workspace.Rename(mode.Id, mode.Name);
            await repository.SaveAsync(restore);
        }
        File.WriteAllText(Path.Combine(paths.Diagnostics, "session-peer-tests.json"), JsonSerializer.Serialize(
            new { passed = conflict is not null, processId = Environment.ProcessId, fields = conflict?.Fields }, Indented));
        UiSmoke.Require(conflict is not null, "A stale save beside the running process was not reported as a conflict.");
    }
}
