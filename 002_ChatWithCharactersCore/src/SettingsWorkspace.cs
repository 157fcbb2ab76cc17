/*
 * Keeps an Original snapshot of the settings next to a Current copy that is being edited, and
 * offers mode edits that each build a new record with a with expression and pass it through
 * Replace. Replace validates the whole data before storing it, so a failed edit leaves Current as
 * it was. Accept makes both snapshots equal after a save, and Reset drops the edits. ThemeCatalog
 * builds the built-in palettes once and picks a palette for a theme in order: its own palette,
 * then a preset, then a built-in id.
 */
using System.Text.Json;

namespace ChatWithCharacters.Core;

public static class SettingsFormat
{
    /// <summary>
    /// MaxModes is the limit checked by Add, Duplicate and AddImported before a mode is appended.
    /// </summary>
    public const int Schema = 1, MaxModes = 20;
    public const string Global = "chat-with-characters-settings", Mode = "chat-with-characters-mode", Themes = "chat-with-characters-theme-presets";
}

public sealed class SettingsWorkspace
{
    public SettingsData Original { get; private set; }
    public SettingsData Current { get; private set; }
    /// <summary>
    /// Compares the two snapshots by their JSON text, not by reference, so each call serializes
    /// both.
    /// </summary>
    public bool HasChanges => JsonSerializer.Serialize(Original) != JsonSerializer.Serialize(Current);
    public SettingsWorkspace(SettingsData data) { Original = data.Copy(); Current = data.Copy(); }
    /// <summary>
    /// Validation runs before the assignment, so a throw here leaves Current unchanged.
    /// </summary>
    public void Replace(SettingsData data) { SettingsValidation.Data(data); Current = data.Copy(); }
    public void Reset() => Current = Original.Copy();
    public void Accept(SettingsData data) { Original = data.Copy(); Current = data.Copy(); }
    public void UpdateMode(ModeSettings mode)
    {
        SettingsValidation.Mode(mode);
        // The mode is validated on its own first, then checked for membership, and then the whole
        // data is validated again by Replace.
        if (!Current.Modes.Any(m => m.Id == mode.Id)) throw new SettingsValidationException("モードが見つかりません。");
        Replace(Current with { Modes = Current.Modes.Select(m => m.Id == mode.Id ? mode.Copy() : m).ToArray() });
    }
    public ModeSettings Add(string name, string prompt = "")
    {
        if (Current.Modes.Count >= SettingsFormat.MaxModes) throw new SettingsValidationException("モードは最大20件です。");
        var mode = new ModeSettings { Name = name, Prompt = new(prompt, true, true), Bgm = new() { AutoPlay = true } };
        // The new mode goes on the end of both the mode list and ModeOrder, so the two stay in
        // step.
        Replace(Current with { Modes = [.. Current.Modes, mode], Global = Current.Global with { ModeOrder = [.. Current.Global.ModeOrder, mode.Id] } }); return mode;
    }
    public ModeSettings Duplicate(Guid id, string name)
    {
        if (Current.Modes.Count >= SettingsFormat.MaxModes) throw new SettingsValidationException("モードは最大20件です。");
        // Single throws when the id is missing or appears twice; the copy gets a fresh Id so it
        // can't clash with its source.
        var duplicate = Current.Modes.Single(m => m.Id == id).Copy() with { Id = Guid.NewGuid(), Name = name };
        Replace(Current with { Modes = [.. Current.Modes, duplicate], Global = Current.Global with { ModeOrder = [.. Current.Global.ModeOrder, duplicate.Id] } }); return duplicate;
    }
    public void Rename(Guid id, string name)
        => UpdateMode(Current.Modes.Single(m => m.Id == id) with { Name = name });
    public void AddImported(ModeSettings mode)
    {
        if (Current.Modes.Count >= SettingsFormat.MaxModes) throw new SettingsValidationException("モードは最大20件です。");
        Replace(Current with { Modes = [.. Current.Modes, mode.Copy()], Global = Current.Global with { ModeOrder = [.. Current.Global.ModeOrder, mode.Id] } });
    }
    public void Delete(Guid id)
    {
        // The count check comes first, so deleting an unknown id when only one mode is left
        // reports the last-mode message.
        if (Current.Modes.Count == 1) throw new SettingsValidationException("最後のモードは削除できません。");
        if (!Current.Modes.Any(m => m.Id == id)) throw new SettingsValidationException("モードが見つかりません。");
        var remaining = Current.Modes.Where(m => m.Id != id).ToArray();
        // A default or last mode that points at the deleted one falls back to the first remaining
        // mode; deleting A from A, B, C makes B the default.
        Replace(Current with { Modes = remaining, Global = Current.Global with { ModeOrder = [.. Current.Global.ModeOrder.Where(key => key != id)], DefaultModeId = Current.Global.DefaultModeId == id ? remaining[0].Id : Current.Global.DefaultModeId, LastModeId = Current.Global.LastModeId == id ? remaining[0].Id : Current.Global.LastModeId } });
    }
    /// <summary>
    /// The list is taken as given, and only Replace's validation checks it.
    /// </summary>
    public void Reorder(IReadOnlyList<Guid> ids) => Replace(Current with { Global = Current.Global with { ModeOrder = [.. ids] } });
}

public static class ThemeCatalog
{
    static readonly IReadOnlyDictionary<string, ColorPalette> Palettes = Create();
    static IReadOnlyDictionary<string, ColorPalette> Create()
    {
        // Keys are compared by ordinal rules, so a built-in id must match case exactly, such as
        // "night-blue".
        var palettes = new Dictionary<string, ColorPalette>(StringComparer.Ordinal);
        // Each entry builds a night and a light palette; the light one takes its own triple
        // (accent, active, panel end) over fixed light base colours.
        foreach (var (name, panelStart, panelEnd, text, secondary, accent, active, light) in new[] {
            ("blue", "#11161B", "#19212A", "#E8EEF5", "#A9B8C8", "#83A9C7", "#202B36", ("#86B1DC", "#CED7DC", "#D2E1F0")),
            ("orange", "#191510", "#242019", "#F2EDE5", "#C6B7A2", "#C5A17D", "#30271E", ("#DCAA86", "#DCCFC2", "#EEDBC8")),
            ("pink", "#191216", "#241920", "#F2E8EE", "#C6A9B8", "#C18AA5", "#30212A", ("#DC86B1", "#DCD0D7", "#ECD4E0")),
            ("red", "#191211", "#241A19", "#F2E9E7", "#C6AAA7", "#C58A84", "#302220", ("#DC8686", "#DCD0D0", "#EED4D4")),
            ("green", "#111713", "#18221B", "#EAF1EB", "#AABBAE", "#80B993", "#202D24", ("#86DCA6", "#CCDCCF", "#CEE3D5")),
            ("purple", "#15121A", "#201A28", "#EFEAF4", "#B7ABC7", "#A68CC4", "#292131", ("#A686DC", "#D5CEDC", "#E0D6EC")),
            ("teal", "#111817", "#182221", "#E8F1EF", "#A9BFBB", "#82B9B2", "#202E2C", ("#86DCD1", "#CCDCDA", "#CAE3DE")),
            ("gold", "#191711", "#242117", "#F1EFE6", "#C3B99E", "#C3B182", "#302C20", ("#DCCB86", "#DCD8C8", "#E5DCBC"))})
        { palettes["night-" + name] = new(panelStart, panelEnd, text, secondary, accent, active, text); palettes["light-" + name] = new("#F8F9FB", light.Item3, "#101216", "#475569", light.Item1, light.Item2, "#101216"); }
        return palettes;
    }
    public static ColorPalette Resolve(ThemeSettings theme, ThemePresets presets)
    {
        // A theme's own palette wins over a preset, and a preset wins over a built-in id; a chosen
        // palette is validated before it is returned.
        if (theme.Palette is not null) { SettingsValidation.Palette(theme.Palette); return theme.Palette; }
        // A missing preset id throws, and SingleOrDefault also throws if two presets share the id.
        if (theme.PresetId is { } id) { var preset = presets.Items.SingleOrDefault(p => p.Id == id) ?? throw new SettingsValidationException("参照するテーマプリセットがありません。"); SettingsValidation.Palette(preset.Palette); return preset.Palette; }
        return Palettes.TryGetValue(theme.BuiltInId, out var builtIn) ? builtIn : throw new SettingsValidationException("内蔵テーマがありません。");
    }
}
