using System.Text.Json;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

/// <summary>
/// Reads and saves settings.json, theme-presets.json and modes/*.cwc-mode.json under the settings
/// lock; every write goes through one SaveTransaction.
/// </summary>
public sealed class SettingsRepository(PortablePaths paths)
{
    private static readonly TimeSpan LockTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Recovers an interrupted save and removes abandoned imports first. A missing settings.json is
    /// a first start and gets the defaults; an unsupported one gives a read-only snapshot of the
    /// defaults and is left as it is.
    /// </summary>
    public async Task<SettingsSnapshot> LoadAsync()
    {
        await using var mutation = await SettingsLock.AcquireAsync(paths, LockTimeout).ConfigureAwait(false);
        new SaveTransaction(paths).Recover();
        OwnedWorkArea.CleanAbandoned(paths);
        if (!File.Exists(new StorageGuard(paths).PathInside("settings.json")))
            new SaveTransaction(paths).Commit(Files(SettingsDefaults.Create(PromptTemplates.Default), null));
        try { return Read(); }
        catch (UnsupportedSettingsException error)
        {
            return new(SettingsDefaults.Create(PromptTemplates.Default), new Dictionary<string, string>(), [], [error.Message], true);
        }
    }

    public async Task<SettingsSession> OpenAsync() => new(await LoadAsync().ConfigureAwait(false), paths);

    /// <summary>
    /// Merges with what another window saved since the session's baseline. A conflict needs a
    /// confirmation taken against the very snapshot now on disk; an older one conflicts again.
    /// </summary>
    public async Task<SettingsSnapshot> SaveAsync(SettingsSession session, ITransactionObserver? observer = null,
        SettingsSnapshot? confirmation = null, CancellationToken cancellationToken = default)
    {
        if (session.Baseline.ReadOnly) throw new InvalidOperationException("読取り専用の設定は保存できません。");
        await session.OperationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await using var mutation = await SettingsLock.AcquireAsync(paths, LockTimeout, cancellationToken).ConfigureAwait(false);
            // An unsupported settings.json on disk throws here, so it is never overwritten.
            var latest = Read();
            var data = session.Workspace.Current;
            if (!SameFiles(latest, session.Baseline))
            {
                var overwrite = confirmation is not null && SameFiles(confirmation, latest);
                var conflicts = new List<string>();
                data = SettingsMerge.Merge(session.Baseline.Data, data, latest.Data, conflicts, overwrite);
                if (conflicts.Count > 0 && !overwrite) throw new SettingsConflictException(latest, conflicts.Distinct().ToArray());
            }
            data = session.ResolveImportNameCollisions(data);
            SettingsValidation.Data(data);
            var imports = session.Imports.Where(import => import.ReferencedBy(data)).ToArray();
            foreach (var import in imports) import.Verify(data, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            new SaveTransaction(paths, observer: observer).Commit(Files(data, latest), imports.Select(import => import.Area.Placement).ToArray());
            var saved = Read();
            session.Baseline = saved;
            session.Workspace.Accept(saved.Data);
            var finished = session.Imports.ToArray();
            session.Imports.Clear();
            // Referenced imports leave only their emptied work folder, the others their staged
            // files; a folder that cannot go now is removed by CleanAbandoned at the next start.
            foreach (var import in finished) try { import.DiscardLocked(); } catch (IOException) { }
            return saved;
        }
        finally { session.OperationGate.Release(); }
    }

    private static bool SameFiles(SettingsSnapshot a, SettingsSnapshot b)
        => a.Hashes.Count == b.Hashes.Count && a.Hashes.All(pair => b.Hashes.TryGetValue(pair.Key, out var hash) && hash == pair.Value);

    /// <summary>
    /// The files for data, with ModeFiles naming each mode's file. Against the files on disk, an
    /// unchanged file is left out and a mode file no longer named is deleted; names are compared
    /// without case so a case-only rename (one file on Windows) is not deleted after writing.
    /// </summary>
    private static Dictionary<string, byte[]?> Files(SettingsData data, SettingsSnapshot? disk)
    {
        var modeFiles = data.Modes.ToDictionary(mode => mode.Id, mode => "modes/" + SettingsValidation.FileName(mode));
        var files = new Dictionary<string, byte[]?>(StringComparer.Ordinal)
        {
            ["settings.json"] = SettingsJson.Encode(data.Global with { ModeFiles = modeFiles }),
            ["theme-presets.json"] = SettingsJson.Encode(data.Themes),
        };
        foreach (var mode in data.Modes) files[modeFiles[mode.Id]] = SettingsJson.Encode(mode);
        foreach (var old in disk?.ManagedFiles ?? [])
            if (!files.Keys.Contains(old, StringComparer.OrdinalIgnoreCase)) files[old] = null;
        return files.Where(pair => disk is null || pair.Value is null || disk.Hashes.GetValueOrDefault(pair.Key) != FileHashes.Of(pair.Value))
            .ToDictionary(StringComparer.Ordinal);
    }

    /// <summary>
    /// A mode file that cannot be read is left out with a warning; a default or last mode that
    /// pointed at it falls back to the first mode read, as Delete does.
    /// </summary>
    private SettingsSnapshot Read()
    {
        var guard = new StorageGuard(paths);
        var io = new PhysicalStorageFiles();
        var hashes = new Dictionary<string, string>(StringComparer.Ordinal);
        byte[] Load(string relative) => io.Read(guard.PathInside(relative));
        var globalBytes = Load("settings.json");
        var global = SettingsJson.Definition<GlobalSettings>(globalBytes, SettingsFormat.Global, "modeOrder", "modeFiles", "defaultModeId", "lastModeId");
        var themeBytes = Load("theme-presets.json");
        var themes = SettingsJson.Definition<ThemePresets>(themeBytes, SettingsFormat.Themes, "items");
        hashes["settings.json"] = FileHashes.Of(globalBytes);
        hashes["theme-presets.json"] = FileHashes.Of(themeBytes);
        var modes = new List<ModeSettings>();
        var managed = new List<string>();
        var warnings = new List<string>();
        // Filled by assignment, so a repeated id reaches the duplicate check in Data instead of
        // throwing here.
        var files = new Dictionary<Guid, string>();
        foreach (var id in global.ModeOrder ?? [])
        {
            try
            {
                var relative = global.ModeFiles?.GetValueOrDefault(id) ?? throw new InvalidDataException("ファイルの記録がありません。");
                var bytes = Load(relative);
                var mode = SettingsJson.Definition<ModeSettings>(bytes, SettingsFormat.Mode, "id", "name");
                SettingsValidation.Mode(mode);
                if (mode.Id != id) throw new InvalidDataException("ファイルのモードIDが記録と一致しません。");
                modes.Add(mode); managed.Add(relative); files[id] = relative; hashes[relative] = FileHashes.Of(bytes);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or InvalidDataException
                or UnsupportedSettingsException or SettingsValidationException)
            {
                warnings.Add($"モード {id} のファイルを読み込めないため除外しました: {error.Message}");
            }
        }
        Guid Known(Guid id) => modes.Any(mode => mode.Id == id) || modes.Count == 0 ? id : modes[0].Id;
        global = global with
        {
            ModeOrder = modes.Select(mode => mode.Id).ToArray(),
            ModeFiles = files,
            DefaultModeId = Known(global.DefaultModeId),
            LastModeId = Known(global.LastModeId),
        };
        var data = new SettingsData(global, modes, themes);
        SettingsValidation.Data(data);
        return new(data, hashes, managed, warnings, false);
    }
}
