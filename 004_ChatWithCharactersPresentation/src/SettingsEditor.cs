/*
 * Keeps an editable copy of a settings session for the settings screen: one ModeEditor per mode,
 * in the global mode order, plus text fields for the global values. Each editor's Edited event
 * pushes its mode into session.Workspace through OnEdited. The global text fields reach the
 * workspace only when Flush runs before a save. Rebuild recreates the editors from the workspace
 * on construction, save, cancel and reload. Run lets only one async operation run at a time by
 * using the busy flag, which CanEdit also checks. DisposeAsync unhooks the editors and disposes
 * the session.
 */
using System.Collections.ObjectModel;
using ChatWithCharacters.Core;
using ChatWithCharacters.Storage;

namespace ChatWithCharacters.Presentation;

public sealed class SettingsEditor : ObservableObject, IAsyncDisposable
{
    private readonly PortablePaths paths;
    private readonly SettingsRepository repository;
    private readonly ModePackageService packages;
    private SettingsSession session;
    private ModeEditor? selected;
    private bool busy;
    private string startup = "", modeFade = "", exitFade = "", message = "";
    private Guid defaultModeId;
    public ObservableCollection<ModeEditor> Modes { get; } = [];
    public IReadOnlyList<ThemePreset> Presets => session.Workspace.Current.Themes.Items;
    public ModeEditor? Selected { get => selected; set { selected = value; Changed(); } }
    public bool IsBusy => busy;
    public int PendingImportCount => session.PendingImportCount;
    public bool CanEdit => !busy && !session.Baseline.ReadOnly;
    public bool CanAdd => CanEdit && Modes.Count < SettingsFormat.MaxModes;
    public bool CanRemove => CanEdit && Modes.Count > 1;
    /// <summary>
    /// Fade text is compared against the baseline formatted by Format, so typing "1.50" where the
    /// baseline is 1.5 counts as a change.
    /// </summary>
    public bool HasChanges => session.Workspace.HasChanges || Modes.Any(mode => mode.HasChanges) || Startup != session.Baseline.Data.Global.StartupBehavior || DefaultModeId != session.Baseline.Data.Global.DefaultModeId || ModeFade != Format(session.Baseline.Data.Global.ModeFadeSeconds) || ExitFade != Format(session.Baseline.Data.Global.ExitFadeSeconds);
    /// <summary>
    /// The label checks busy first, then read-only, then unsaved changes.
    /// </summary>
    public string StateLabel => busy ? "処理中です。編集は停止しています。" : session.Baseline.ReadOnly ? "未対応の全体設定のため読取り専用です。" : !HasChanges ? "保存済みです。" : $"未保存の変更があります。仮インポート{session.PendingImportCount}件。上部の保存で確定します。";
    public string Message { get => message; private set { message = value; Changed(); } }
    public string Startup { get => startup; set { startup = value; Changed(); NotifyState(); } }
    public Guid DefaultModeId { get => defaultModeId; set { defaultModeId = value; Changed(); Changed(nameof(DefaultModeChoice)); NotifyState(); } }
    /// <summary>The default-mode selector's binding: it writes null while Modes is rebuilt, which is ignored.</summary>
    public Guid? DefaultModeChoice { get => DefaultModeId; set { if (value is { } id) DefaultModeId = id; } }
    public string ModeFade { get => modeFade; set { modeFade = value; Changed(); NotifyState(); } }
    public string ExitFade { get => exitFade; set { exitFade = value; Changed(); NotifyState(); } }
    public void Notify(string message) => Message = message;
    public SettingsData Data => session.Workspace.Current;
    public SettingsSnapshot Baseline => session.Baseline;
    public SettingsEditor(PortablePaths paths, SettingsRepository repository, SettingsSession session)
    {
        this.paths = paths;
        this.repository = repository;
        this.session = session;
        packages = new(paths);
        Rebuild();
    }
    private static string Format(double value) => value.ToString("0.########", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Current culture is tried before invariant culture, so "1,5" in a comma-decimal culture
    /// parses as 1.5. Unparsable or non-finite text throws, and that stops Flush before anything is
    /// written.
    /// </summary>
    private static double Number(string value) => (double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var number) || double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)) && double.IsFinite(number) ? number : throw new SettingsValidationException("フェード時間の数値を確認してください。");
    private void NotifyState()
    {
        foreach (var name in new[] { nameof(HasChanges), nameof(StateLabel), nameof(CanEdit), nameof(CanAdd), nameof(CanRemove), nameof(IsBusy), nameof(PendingImportCount) }) Changed(name);
    }
    private void Rebuild()
    {
        var data = session.Workspace.Current;
        // Selection is restored by mode id: first the current selection, then the saved last mode.
        var selectedId = Selected?.Id ?? data.Global.LastModeId;
        // Scroll offsets are captured before the editors are cleared, so rebuilt editors keep
        // their scroll positions.
        var offsets = Modes.ToDictionary(mode => mode.Id, mode => mode.ScrollOffsets);
        // Old editors are unhooked so a discarded editor can no longer push a stale mode into the
        // workspace.
        foreach (var old in Modes) old.Edited -= OnEdited;
        Modes.Clear();
        foreach (var id in data.Global.ModeOrder)
        {
            // Single throws unless each id in ModeOrder matches exactly one mode.
            var mode = data.Modes.Single(m => m.Id == id);
            ModeEditor editor = new(mode, data.Themes, paths);
            if (offsets.TryGetValue(id, out var savedOffsets)) foreach (var entry in savedOffsets) editor.ScrollOffsets[entry.Key] = entry.Value;
            editor.Edited += OnEdited;
            Modes.Add(editor);
        }
        Selected = Modes.FirstOrDefault(m => m.Id == selectedId) ?? Modes[0];
        Startup = data.Global.StartupBehavior; DefaultModeId = data.Global.DefaultModeId; ModeFade = Format(data.Global.ModeFadeSeconds); ExitFade = Format(data.Global.ExitFadeSeconds);
        Changed(nameof(Presets)); NotifyState();
    }

    private void OnEdited(ModeEditor editor)
    {
        // Validation, argument and IO errors are shown in Message instead of being thrown, and a
        // later successful edit clears them. Any other exception propagates.
        try { session.Workspace.UpdateMode(editor.ToMode()); Message = ""; }
        catch (Exception exception) when (exception is SettingsValidationException or ArgumentException or IOException) { Message = exception.Message; }
        NotifyState();
    }

    private void EnsureEditable() { if (!CanEdit) throw new InvalidOperationException("処理中または読取り専用のため編集できません。"); }
    public ModeEditor Add()
    {
        EnsureEditable();
        var mode = session.Workspace.Add("新しいモード", PromptTemplates.Default);
        AddEditor(mode);
        NotifyState(); return Selected!;
    }

    private void AddEditor(ModeSettings mode) { ModeEditor editor = new(mode, session.Workspace.Current.Themes, paths); editor.Edited += OnEdited; Modes.Add(editor); Selected = editor; }
    public ModeEditor Duplicate()
    {
        EnsureEditable(); var current = Selected ?? throw new InvalidOperationException("モードを選択してください。");
        // Current edits are written to the workspace first so the duplicate copies them. The name
        // is cut to 77 characters before the suffix is added, so a 100-character name keeps its
        // first 77.
        session.Workspace.UpdateMode(current.ToMode());
        AddEditor(session.Workspace.Duplicate(current.Id, current.Name[..Math.Min(current.Name.Length, 77)] + " 複製"));
        NotifyState(); return Selected!;
    }
    public void Delete()
    {
        EnsureEditable(); var current = Selected ?? throw new InvalidOperationException("モードを選択してください。");
        session.Workspace.Delete(current.Id);
        var position = Modes.IndexOf(current); current.Edited -= OnEdited; Modes.Remove(current);
        // The item now at the removed position is selected, or the last item if the removed mode
        // was last. For example, deleting index 2 of 3 selects index 1.
        Selected = Modes[Math.Min(position, Modes.Count - 1)];
        // When the default mode is deleted, the default that the workspace now holds is taken
        // over.
        if (DefaultModeId == current.Id) DefaultModeId = session.Workspace.Current.Global.DefaultModeId;
        NotifyState();
    }
    public void Reorder(Guid from, Guid to)
    {
        EnsureEditable();
        var source = Modes.Single(mode => mode.Id == from); var target = Modes.Single(mode => mode.Id == to);
        // The source moves to the target's index and takes its place; the new order is then
        // written back to the workspace.
        Modes.Move(Modes.IndexOf(source), Modes.IndexOf(target));
        session.Workspace.Reorder(Modes.Select(mode => mode.Id).ToArray());
        NotifyState();
    }
    private void Flush()
    {
        // Editor modes, global text fields and the order are merged into one Replace. A bad fade
        // value throws from Number before Replace runs.
        var data = session.Workspace.Current with
        {
            Modes = Modes.Select(mode => mode.ToMode()).ToArray(),
            Global = session.Workspace.Current.Global with
            {
                StartupBehavior = Startup,
                DefaultModeId = DefaultModeId,
                ModeFadeSeconds = Number(ModeFade),
                ExitFadeSeconds = Number(ExitFade),
                ModeOrder = Modes.Select(mode => mode.Id).ToArray()
            }
        };
        session.Workspace.Replace(data);
    }
    private async Task<T> Run<T>(Func<Task<T>> action)
    {
        // busy is set before awaiting, so a second call throws. finally clears the flag even when
        // the action fails.
        if (busy) throw new InvalidOperationException("別の操作を実行しています。"); busy = true; NotifyState();
        try { return await action(); } finally { busy = false; NotifyState(); }
    }

    public async Task<SettingsSnapshot> SaveAsync(SettingsSnapshot? confirmation = null, CancellationToken cancellationToken = default)
    {
        // Flush runs before Run, so invalid fade text throws before busy is set or the repository
        // is called.
        EnsureEditable(); Flush();
        return await Run(async () =>
        {
            var result = await repository.SaveAsync(session, null, confirmation, cancellationToken);
            Rebuild(); Message = result.Warnings.Count > 0 ? string.Join("\n", result.Warnings) : "保存しました。"; return result;
        });
    }

    public async Task CancelAsync() => await Run(async () => { await session.CancelEditsAsync(); Rebuild(); Message = "最後に保存した状態へ戻しました。"; return true; });
    public async Task ReloadAsync()
    {
        await Run(async () =>
        {
            var next = await repository.OpenAsync();
            // The new session is opened first. If discarding the current edits fails, the new
            // session is disposed and the current one stays in use.
            try { await session.CancelEditsAsync(); } catch { await next.DisposeAsync(); throw; }
            session = next; Rebuild(); Message = "共有フォルダの最新設定を読み込みました。"; return true;
        });
    }

    public async Task ImportAsync(string file, WorkArea area, CancellationToken cancellationToken = default)
    {
        // Fit is called once with a default layout, so an exception it raises for this area stops
        // the import before it starts.
        EnsureEditable(); _ = LayoutPolicy.Fit(new LayoutSettings(), area);
        await Run(async () =>
        {
            var mode = await packages.ImportAsync(session, file, cancellationToken);
            // The imported layout is refitted to the given work area before it is stored.
            session.Workspace.UpdateMode(mode with { Layout = LayoutPolicy.Fit(mode.Layout, area) });
            AddEditor(session.Workspace.Current.Modes.Single(m => m.Id == mode.Id));
            Message = "仮インポートしました。上部の保存で確定します。ブラウザはWindowsの既定です。自動配置にはブラウザを選択し直してください。"; return true;
        });

    }
    public async Task ExportAsync(string file, bool overwrite, CancellationToken cancellationToken = default)
    {
        // Export skips EnsureEditable, so it also works on a read-only baseline. It checks busy
        // itself because it writes the selected mode before Run starts.
        if (busy) throw new InvalidOperationException("別の操作を実行しています。");
        var mode = Selected ?? throw new InvalidOperationException("モードを選択してください。");
        session.Workspace.UpdateMode(mode.ToMode());
        await Run(async () => { await packages.ExportAsync(session, mode.Id, file, overwrite, cancellationToken); Message = "ZIPを書き出しました。設定の保存状態は変更していません。"; return true; });
    }

    public void SavePreset(string name, bool overwrite)
    {
        EnsureEditable(); SettingsValidation.Name(name); var mode = Selected ?? throw new InvalidOperationException("モードを選択してください。");
        var palette = mode.ReadPalette();
        var list = Presets.ToList();
        // Names match case-insensitively. Overwriting keeps the existing preset id, and only a new
        // name counts toward the 100 limit.
        var index = list.FindIndex(item => item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0 && !overwrite) throw new InvalidOperationException("同名プリセットの上書き確認が必要です。");
        if (index < 0 && list.Count >= 100) throw new SettingsValidationException("プリセットは最大100件です。");
        var preset = new ThemePreset(index >= 0 ? list[index].Id : Guid.NewGuid(), name, palette);
        if (index >= 0) list[index] = preset; else list.Add(preset);
        session.Workspace.Replace(Data with { Themes = Data.Themes with { Items = list } });
        mode.ApplyPreset(preset); Changed(nameof(Presets)); NotifyState();
    }
    public void DeletePreset(Guid id)
    {
        EnsureEditable();
        session.Workspace.Replace(Data with { Themes = Data.Themes with { Items = Presets.Where(item => item.Id != id).ToArray() } });
        // Modes that referenced the deleted preset switch to a custom palette.
        foreach (var mode in Modes.Where(editor => editor.ReferencedPresetId == id)) mode.MakeCustom();
        Changed(nameof(Presets)); NotifyState();
    }
    public void CopyLayout(IEnumerable<Guid> targets)
    {
        // The layout is read once from the selected mode and applied to every listed mode, which
        // can include the selected one.
        EnsureEditable(); var layout = Selected?.ReadLayout() ?? throw new InvalidOperationException("モードを選択してください。");
        foreach (var mode in Modes.Where(mode => targets.Contains(mode.Id))) mode.SetLayout(layout);
    }

    public ValueTask DisposeAsync()
    {
        foreach (var mode in Modes) mode.Edited -= OnEdited;
        return session.DisposeAsync();
    }
}
