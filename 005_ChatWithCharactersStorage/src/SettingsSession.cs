/*
 * Manages a settings editing session and merges its edits with the settings that are current when
 * it saves. A session holds a baseline snapshot, a workspace of edits and pending mode imports,
 * renaming imported modes so their names stay unique, case-insensitively. SettingsMerge runs a
 * three-way JSON merge of baseline, edited and latest data, collecting conflicting paths, and
 * SettingsConflictException carries the latest snapshot and those field paths. Cross-process
 * exclusion uses SettingsLock, an exclusively opened lock file, which CancelEditsAsync takes only
 * after the in-process OperationGate.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

public sealed record SettingsSnapshot(
    SettingsData Data,
    IReadOnlyDictionary<string, string> Hashes,
    IReadOnlyList<string> ManagedFiles,
    IReadOnlyList<string> Warnings,
    bool ReadOnly);

/// <summary>
/// Carries the latest snapshot and the conflicting field paths alongside a fixed user-facing
/// message, so a caller can show what changed.
/// </summary>
public sealed class SettingsConflictException(SettingsSnapshot latest, IReadOnlyList<string> fields)
    : Exception("別のウィンドウで設定が変更されました。最新設定を確認してから保存してください。")
{
    public SettingsSnapshot Latest { get; } = latest;
    public IReadOnlyList<string> Fields { get; } = fields;
}

public sealed class SettingsSession : IAsyncDisposable
{
    public SettingsSession(SettingsSnapshot snapshot, PortablePaths? paths = null)
    {
        Baseline = snapshot;
        Workspace = new(snapshot.Data);
        Paths = paths;
        // A single-slot gate serialises session operations; IsBusy reports true exactly while it
        // is held.
        OperationGate = new(1, 1);
        Imports = [];
    }
    public SettingsSnapshot Baseline { get; internal set; }
    public SettingsWorkspace Workspace { get; }
    internal PortablePaths? Paths { get; }
    internal SemaphoreSlim OperationGate { get; }
    internal List<PendingModeImport> Imports { get; }
    public int PendingImportCount => Imports.Count;
    public bool IsBusy => OperationGate.CurrentCount == 0;
    internal void AddImport(PendingModeImport pending)
    {
        // A session without Paths rejects every import, and roots are compared case-insensitively.
        if (Paths is null || !Paths.Root.Equals(pending.Paths.Root, StringComparison.OrdinalIgnoreCase))
            throw new ModePackageException("設定セッションとZIPの保存先が一致しません。", null);
        // The mode is renamed before it enters the workspace, so import.Mode.Name later holds the
        // name assigned at import time.
        pending.Mode = pending.Mode with
        {
            Name = ImportName(pending.Mode.Name, Workspace.Current.Modes.Select(mode => mode.Name)),
        };
        Workspace.AddImported(pending.Mode);
        Imports.Add(pending);
    }
    /// <summary>
    /// Appends " (2)", " (3)" and so on until the name is free, e.g. "Chat" with "Chat" and "Chat
    /// (2)" taken yields "Chat (3)". The base is cut so base plus suffix fits 80 characters: an
    /// 80-char name becomes its first 76 chars plus " (2)". A free name is returned unchanged, even
    /// if longer than 80.
    /// </summary>
    private static string ImportName(string name, IEnumerable<string> existing)
    {
        var names = existing.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var candidate = name;
        var ordinal = 2;
        while (names.Contains(candidate))
        {
            var suffix = $" ({ordinal++})";
            candidate = name[..Math.Min(name.Length, 80 - suffix.Length)] + suffix;
        }
        return candidate;
    }
    /// <summary>
    /// After a merge, other modes may have taken an imported mode's name; imports whose mode is no
    /// longer present are skipped.
    /// </summary>
    internal SettingsData ResolveImportNameCollisions(SettingsData data)
    {
        var modes = data.Modes.ToArray();
        foreach (var import in Imports)
        {
            var index = Array.FindIndex(modes, mode => mode.Id == import.Mode.Id);
            if (index >= 0 && modes.Any(mode => mode.Id != import.Mode.Id &&
                mode.Name.Equals(modes[index].Name, StringComparison.OrdinalIgnoreCase)))
            {
                // If the name still equals the import-time name, the rename restarts from
                // SourceName; otherwise the user's own rename is the base for the new suffix.
                var preferred = modes[index].Name == import.Mode.Name ? import.SourceName : modes[index].Name;
                modes[index] = modes[index] with
                {
                    Name = ImportName(preferred, modes.Where(mode => mode.Id != import.Mode.Id).Select(mode => mode.Name)),
                };
            }
        }
        return data with { Modes = modes };
    }
    /// <summary>
    /// Pending imports are asked first, in order, and the first non-null path wins; only then is
    /// stored material resolved under Paths, which throws when the session has none.
    /// </summary>
    public string? ResolveMaterial(string stored) =>
        Imports.Select(import => import.Resolve(stored)).FirstOrDefault(path => path is not null) ??
        AssetPaths.Resolve(Paths ?? throw new InvalidOperationException("保存先がありません。"), stored);
    public string MaterialDisplayName(string stored)
    {
        foreach (var import in Imports)
        {
            var resolved = import.Resolve(stored);
            // Single throws unless exactly one asset of the import maps to the resolved path.
            if (resolved is not null) return import.Assets.Single(asset =>
                new StorageGuard(import.Paths).PathInside(import.Area.RelativeDirectory + "/payload/" + asset.Path).Equals(resolved, StringComparison.OrdinalIgnoreCase)).OriginalName;
        }
        return MaterialIndex.DisplayName(Paths ?? throw new InvalidOperationException("保存先がありません。"), stored);
    }
    /// <summary>
    /// Pending imports are discarded only while the settings lock is held, with a five-second
    /// timeout; if the lock times out, the exception propagates and imports and workspace stay
    /// untouched.
    /// </summary>
    public async Task CancelEditsAsync(CancellationToken cancellationToken = default)
    {
        await OperationGate.WaitAsync(cancellationToken);
        try
        {
            if (Paths is not null)
            {
                await using var mutation = await SettingsLock.AcquireAsync(Paths, TimeSpan.FromSeconds(5), cancellationToken);
                foreach (var import in Imports) import.DiscardLocked();
            }
            Imports.Clear();
            // Without Paths there is no lock or discard step, but the import list and workspace
            // are still cleared.
            Workspace.Reset();
        }
        finally { OperationGate.Release(); }
    }
    /// <summary>
    /// Disposing abandons the session's edits through the same path as cancelling, without a
    /// cancellation token.
    /// </summary>
    public async ValueTask DisposeAsync() => await CancelEditsAsync();
}

internal static class SettingsMerge
{
    /// <summary>
    /// Appends conflict paths to the caller's list; overwrite makes local edits win over latest
    /// values. Theme fields other than Items come from latest.
    /// </summary>
    public static SettingsData Merge(
        SettingsData original, SettingsData edited, SettingsData latest,
        List<string> conflicts, bool overwrite)
    {
        var merged = MergeNode(
            ToNode(original), ToNode(edited), ToNode(latest), "", conflicts, overwrite).AsObject();
        var global = merged["global"].Deserialize<GlobalSettings>(SettingsJson.Options)!;
        var modes = merged["modes"]!.AsObject().Select(pair => pair.Value.Deserialize<ModeSettings>(SettingsJson.Options)!).ToArray();
        var themes = latest.Themes with
        {
            Items = merged["themes"]!.AsObject().Select(pair =>
                pair.Value.Deserialize<ThemePreset>(SettingsJson.Options)!).ToArray()
        };
        // Example: ModeOrder [A,B,C] with merged modes {A,C,D} gives ordered [A,C], a count
        // mismatch and a conflict; with overwrite D is appended and ModeOrder becomes [A,C,D],
        // otherwise modes keep their merged-object order.
        var ordered = global.ModeOrder
            .Select(id => modes.FirstOrDefault(m => m.Id == id))
            .Where(m => m is not null)
            .Cast<ModeSettings>()
            .ToArray();
        if (ordered.Length != modes.Length || ordered.Length != global.ModeOrder.Count)
        {
            conflicts.Add("global/modeOrder");
            if (overwrite)
            {
                ordered = ordered.Concat(modes.Where(mode => !ordered.Any(known => known.Id == mode.Id))).ToArray();
                global = global with { ModeOrder = ordered.Select(mode => mode.Id).ToArray() };
            }
            else ordered = modes;
        }
        // A missing default or last mode id is always reported; only overwrite replaces it with
        // the first ordered mode, and only when any mode exists.
        if (!modes.Any(mode => mode.Id == global.DefaultModeId))
        {
            conflicts.Add("global/defaultModeId");
            if (overwrite && ordered.Length != 0) global = global with { DefaultModeId = ordered[0].Id };
        }
        if (!modes.Any(mode => mode.Id == global.LastModeId))
        {
            conflicts.Add("global/lastModeId");
            if (overwrite && ordered.Length != 0) global = global with { LastModeId = ordered[0].Id };
        }
        return new(global, ordered, themes);
    }

    /// <summary>
    /// Modes and themes are keyed by their Id in "N" form so the merge matches entries by identity
    /// rather than position; modeFiles is dropped from global before merging.
    /// </summary>
    private static JsonObject ToNode(SettingsData data)
    {
        var global = JsonSerializer.SerializeToNode(data.Global, SettingsJson.Options)!.AsObject();
        global.Remove("modeFiles");
        var modes = new JsonObject();
        foreach (var mode in data.Modes)
            modes[mode.Id.ToString("N")] = JsonSerializer.SerializeToNode(mode, SettingsJson.Options);
        var themes = new JsonObject();
        foreach (var theme in data.Themes.Items)
            themes[theme.Id.ToString("N")] = JsonSerializer.SerializeToNode(theme, SettingsJson.Options);
        return new() { ["global"] = global, ["modes"] = modes, ["themes"] = themes };
    }

    /// <summary>
    /// Rules: an unchanged local takes remote; an unchanged remote, or equal local and remote,
    /// takes local; three objects merge key by key; anything else, including differing arrays, is a
    /// conflict recorded without the leading slash, e.g. "global/theme".
    /// </summary>
    private static JsonNode? MergeNode(
        JsonNode? original, JsonNode? local, JsonNode? remote,
        string path, List<string> conflicts, bool overwrite)
    {
        if (JsonNode.DeepEquals(original, local)) return remote?.DeepClone();
        if (JsonNode.DeepEquals(original, remote) || JsonNode.DeepEquals(local, remote)) return local?.DeepClone();
        if (original is JsonObject originalObject && local is JsonObject localObject && remote is JsonObject remoteObject)
        {
            var result = new JsonObject();
            foreach (var key in originalObject.Select(pair => pair.Key).Concat(localObject.Select(pair => pair.Key))
                .Concat(remoteObject.Select(pair => pair.Key)).Distinct(StringComparer.Ordinal))
            {
                var merged = MergeNode(originalObject[key], localObject[key], remoteObject[key], path + "/" + key, conflicts, overwrite);
                // A null result means the key was removed on one side and untouched on the other,
                // so the key is left out.
                if (merged is not null) result[key] = merged;
            }
            return result;
        }
        conflicts.Add(path.TrimStart('/'));
        return (overwrite ? local : remote)?.DeepClone();
    }
}

public static class SettingsJson
{
    /// <summary>
    /// Unknown JSON properties make deserialisation fail instead of being ignored.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        MaxDepth = 40,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };
    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);
    public static T Decode<T>(byte[] bytes)
    {
        // A JSON null literal becomes an InvalidDataException rather than a null result.
        return JsonSerializer.Deserialize<T>(bytes, Options) ?? throw new InvalidDataException("JSONが空です。");
    }
    /// <summary>
    /// Checks only that the root is an object with a matching format string and a schemaVersion
    /// equal to SettingsFormat.Schema, and that each required property exists; the bytes are then
    /// decoded in full.
    /// </summary>
    public static T Definition<T>(byte[] bytes, string format, params string[] required)
    {
        using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 40 });
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object ||
            !root.TryGetProperty("format", out var actualFormat) || actualFormat.ValueKind != JsonValueKind.String || actualFormat.GetString() != format ||
            !root.TryGetProperty("schemaVersion", out var version) || version.ValueKind != JsonValueKind.Number ||
            !version.TryGetInt32(out var actualVersion) || actualVersion != SettingsFormat.Schema)
        {
            throw new UnsupportedSettingsException("旧形式・未対応の形式／schemaVersionです。元のファイルを保持します。");
        }
        foreach (var name in required)
        {
            if (!root.TryGetProperty(name, out _))
                throw new InvalidDataException("必須項目 " + name + " がありません。");
        }
        return Decode<T>(bytes);
    }
}

public sealed class SettingsLock : IAsyncDisposable
{
    private readonly FileStream stream;
    private SettingsLock(FileStream stream) => this.stream = stream;
    /// <summary>
    /// The lock is an exclusive handle (FileShare.None) on .work/settings.lock, held for as long as
    /// the stream stays open.
    /// </summary>
    public static async Task<SettingsLock> AcquireAsync(PortablePaths paths, TimeSpan timeout, CancellationToken cancellationToken = default)
    {
        var guard = new StorageGuard(paths);
        Directory.CreateDirectory(guard.PathInside(".work"));
        var file = guard.PathInside(".work/settings.lock");
        var started = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                return new(new(file, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));
            }
            catch (IOException exception) when ((exception.HResult & 0xffff) is 32 or 33)
            {
                // The timeout is checked only after a failed attempt, so at least one open is
                // tried; retries run every 40 ms.
                if (started.Elapsed >= timeout) throw new TimeoutException("別のウィンドウが設定を保存中です。少し待って再試行してください。", exception);
                await Task.Delay(40, cancellationToken).ConfigureAwait(false);
            }
        }
    }
    /// <summary>
    /// Closing the stream releases the lock; the lock file itself stays on disk.
    /// </summary>
    public ValueTask DisposeAsync() => stream.DisposeAsync();
}
