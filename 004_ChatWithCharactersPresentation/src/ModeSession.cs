using System.Runtime.InteropServices;
using ChatWithCharacters.Core;
using ChatWithCharacters.Storage;

namespace ChatWithCharacters.Presentation;

/// <summary>
/// The running-mode session: audio, the program's own browser window and the prompt copy. A failing step is
/// reported through Notice and the later steps still run; a newer start supersedes an older one.
/// </summary>
public sealed class ModeSession(AudioController audio, IBrowserBackend browser, PromptTransfer prompt, bool openComplete)
{
    private SessionState state = SessionState.Idle;
    private ModeSettings? mode;
    private BrowserWindowIdentity? window;
    private BrowserSettings? opened;
    private CancellationTokenSource? run;

    public SessionState State { get => state; private set { state = value; Changed?.Invoke(); } }
    public event Action? Changed;
    public event Action<string>? Notice;

    /// <summary>
    /// Starts the first mode, switches to another or re-applies the running one (same Id). The chime and the
    /// prompt copy belong to a start or a switch, not to a re-apply. The browser opens again when its settings
    /// changed, or on a start or switch when the owned window is gone.
    /// </summary>
    public async Task StartAsync(ModeSettings mode, GlobalSettings global)
    {
        run?.Cancel();
        var mine = run = new CancellationTokenSource();
        var first = this.mode is null;
        var switched = first || this.mode!.Id != mode.Id;
        this.mode = mode;
        State = SessionState.Switching;
        try
        {
            await Step(() => audio.ApplyModeAsync(mode, global.ModeFadeSeconds, switched && (first || mode.Chime.OnSwitch), mine.Token));
            if (!openComplete) return;
            if (switched || mode.Browser != opened) await Step(() => Browse(mode.Browser, mine.Token));
            if (switched && (first ? mode.Prompt.CopyOnStart : mode.Prompt.CopyOnSwitch) && mode.Prompt.Text.Length > 0)
                await Step(async () => { if (!await prompt.CopyAsync(mode.Prompt.Text, mine.Token)) Notice?.Invoke("プロンプトをクリップボードへコピーできませんでした。他のアプリのコピー処理が終わってから再度お試しください。"); });
        }
        catch (OperationCanceledException) when (mine.IsCancellationRequested) { }
        finally
        {
            // Only the newest start returns the state to Running; an exit in between has cleared run.
            if (run == mine) { run = null; State = SessionState.Running; }
            mine.Dispose();
        }
    }

    /// <summary>Fades the BGM out and closes the browser window this session opened.</summary>
    public async Task ExitAsync(double fadeSeconds)
    {
        run?.Cancel(); run = null;
        State = SessionState.Exiting;
        try
        {
            await audio.FadeOutAsync(fadeSeconds);
            if (window is not null && browser.IsOwned(window)) browser.CloseOwned(window);
        }
        finally { window = null; State = SessionState.Closed; }
    }

    /// <summary>Runs a save in the Saving state. A start during the save keeps its own state.</summary>
    public async Task<T> SaveAsync<T>(Func<Task<T>> save)
    {
        var previous = State;
        State = SessionState.Saving;
        try { return await save(); }
        finally { if (State == SessionState.Saving) State = previous; }
    }

    private async Task Browse(BrowserSettings settings, CancellationToken token)
    {
        var owned = window is not null && browser.IsOwned(window);
        if (owned && settings == opened) return;
        if (owned) browser.CloseOwned(window!);
        window = null;
        window = await browser.OpenAsync(settings, token);
        opened = settings;
    }

    private async Task Step(Func<Task> action)
    {
        try { await action(); }
        catch (Exception exception) when (Operational(exception)) { Notice?.Invoke(exception.Message); }
    }

    /// <summary>Expected failures of files, devices and settings; programming errors are not among them.</summary>
    internal static bool Operational(Exception exception) => exception is IOException or UnauthorizedAccessException
        or ArgumentException or InvalidOperationException or SettingsValidationException or SettingsConflictException
        or TimeoutException or FormatException or ExternalException;
}
