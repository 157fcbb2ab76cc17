using System.Collections.ObjectModel;
using System.Text.Json;
using ChatWithCharacters.Core;
using ChatWithCharacters.Storage;

namespace ChatWithCharacters.Presentation;

/// <summary>
/// The main window's model: the mode selector and the running mode. ActiveMode raises PropertyChanged on
/// every start, switch and re-apply; Applying is that start's task.
/// </summary>
public sealed class MainViewModel : ObservableObject
{
    private readonly PortablePaths paths;
    private ModeSession? session;
    private ModeSettings selected;
    private ModeSettings? active;
    private string message = "";
    private Task pendingSave = Task.CompletedTask;

    /// <summary>The selector starts on the default mode when StartupBehavior is "default", else on the last one.</summary>
    public MainViewModel(PortablePaths paths, SettingsSnapshot settings)
    {
        this.paths = paths;
        Settings = settings;
        Fill(settings);
        var global = settings.Data.Global;
        selected = Find(global.StartupBehavior == "default" ? global.DefaultModeId : global.LastModeId);
    }

    public SettingsSnapshot Settings { get; private set; }
    public ObservableCollection<ModeSettings> Modes { get; } = [];
    /// <summary>A null is ignored: WPF selectors write it while Modes is refilled.</summary>
    public ModeSettings SelectedMode { get => selected; set { if (value is null) return; selected = value; Changed(); } }
    public ModeSettings? ActiveMode => active;
    public bool IsSelecting => active is null;
    public bool IsRunning => active is not null;
    public bool IsSwitching => session?.State == SessionState.Switching;
    public string Message { get => message; set { message = value; Changed(); } }
    public string PortableRoot => paths.Root;
    public Task Applying { get; private set; } = Task.CompletedTask;

    public void Attach(ModeSession session)
    {
        this.session = session;
        session.Changed += () => Changed(nameof(IsSwitching));
        session.Notice += text => Message = text;
    }

    /// <summary>Starts or switches to SelectedMode and records it as the last mode; the running mode is kept.</summary>
    public async Task StartAsync()
    {
        var mode = selected;
        if (active?.Id == mode.Id) return;
        await Activate(mode);
        if (Settings.Data.Global.LastModeId != mode.Id)
            await Persist(data => data with { Global = data.Global with { LastModeId = mode.Id } });
    }

    /// <summary>
    /// Takes new settings. A running mode whose definition changed is re-applied; a deleted one is replaced
    /// by the workspace's last mode.
    /// </summary>
    public void ApplySaved(SettingsSnapshot snapshot)
    {
        Settings = snapshot; Changed(nameof(Settings));
        var id = selected.Id;
        Fill(snapshot);
        SelectedMode = Modes.FirstOrDefault(mode => mode.Id == id) ?? Find(snapshot.Data.Global.LastModeId);
        if (active is null) return;
        var next = Modes.FirstOrDefault(mode => mode.Id == active.Id);
        if (next is null) SelectedMode = next = Find(snapshot.Data.Global.LastModeId);
        if (JsonSerializer.Serialize(next) == JsonSerializer.Serialize(active)) active = next;
        else _ = Activate(next);
    }

    /// <summary>The window already shows the layout, so ActiveMode takes it without a re-apply.</summary>
    public void CaptureLayout(LayoutSettings layout)
    {
        if (active is null) return;
        var id = active.Id;
        active = active with { Layout = layout };
        _ = Persist(data => data with { Modes = [.. data.Modes.Select(mode => mode.Id == id ? mode with { Layout = layout } : mode)] });
    }

    public async Task<SettingsEditor> OpenSettingsAsync()
    {
        var repository = new SettingsRepository(paths);
        return new SettingsEditor(paths, repository, await repository.OpenAsync());
    }

    /// <summary>Waits for pending saves, then fades out with Global.ExitFadeSeconds.</summary>
    public async Task ExitAsync()
    {
        await pendingSave;
        if (session is not null) await session.ExitAsync(Settings.Data.Global.ExitFadeSeconds);
    }

    /// <summary>The session starts before PropertyChanged, so handlers already see the new Applying task.</summary>
    private Task Activate(ModeSettings mode)
    {
        var session = this.session ?? throw new InvalidOperationException("モードの実行環境が準備されていません。");
        active = mode;
        Applying = session.StartAsync(mode, Settings.Data.Global);
        foreach (var name in new[] { nameof(ActiveMode), nameof(IsSelecting), nameof(IsRunning) }) Changed(name);
        return Applying;
    }

    /// <summary>
    /// Saves one change on top of the latest settings on disk. Saves run one after another; a read-only
    /// snapshot is never written.
    /// </summary>
    private Task Persist(Func<SettingsData, SettingsData> change) => Settings.ReadOnly ? Task.CompletedTask : pendingSave = PersistAsync(pendingSave, change);
    private async Task PersistAsync(Task previous, Func<SettingsData, SettingsData> change)
    {
        await previous;
        try
        {
            var repository = new SettingsRepository(paths);
            await using var edit = await repository.OpenAsync();
            edit.Workspace.Replace(change(edit.Workspace.Current));
            ApplySaved(await (session is null ? repository.SaveAsync(edit) : session.SaveAsync(() => repository.SaveAsync(edit))));
        }
        catch (Exception exception) when (ModeSession.Operational(exception)) { Message = exception.Message; }
    }

    private void Fill(SettingsSnapshot snapshot)
    {
        Modes.Clear();
        foreach (var id in snapshot.Data.Global.ModeOrder) Modes.Add(snapshot.Data.Modes.Single(mode => mode.Id == id));
    }
    private ModeSettings Find(Guid id) => Modes.FirstOrDefault(mode => mode.Id == id) ?? Modes[0];
}
