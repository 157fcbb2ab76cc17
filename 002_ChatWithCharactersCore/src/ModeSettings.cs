/*
 * Defines the per-mode settings record, with a default for every section, and the aggregate of
 * global settings, modes and theme presets; each Copy rebuilds the collections so that a copy's
 * lists are separate from the source's.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ChatWithCharacters.Core;

public sealed record ModeSettings
{
    public string Format { get; init; } = SettingsFormat.Mode;
    public int SchemaVersion { get; init; } = SettingsFormat.Schema;
    /// <summary>
    /// Each newly constructed instance gets a fresh Id, but with-expressions, Copy included, keep
    /// the source's Id.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = "新しいモード";
    public string Description { get; init; } = "";
    public MediaSettings Media { get; init; } = new("", "contain", true, 1, 0, 0);
    public ChimeSettings Chime { get; init; } = new("media/chime/CwC_chime.wav", true, true, 0, 0.7);
    public BgmSettings Bgm { get; init; } = new();
    public BrowserSettings Browser { get; init; } = new("default", "", "https://chatgpt.com/");
    public PromptSettings Prompt { get; init; } = new("", true, true);
    public TextSettings Text { get; init; } = new("Yu Gothic UI", 1, "Normal");
    public ThemeSettings Theme { get; init; } = new("night-blue", null);
    public LayoutSettings Layout { get; init; } = new(80, 80, 1280, 800, false, .35, 120);

    /// <summary>
    /// A with-expression copies members shallowly, so only the playlist gets a new array; the other
    /// nested settings objects stay shared with the source.
    /// </summary>
    public ModeSettings Copy() => this with { Bgm = Bgm with { Playlist = Bgm.Playlist.ToArray() } };
}

public sealed record SettingsData(GlobalSettings Global, IReadOnlyList<ModeSettings> Modes, ThemePresets Themes)
{
    /// <summary>
    /// Each mode goes through ModeSettings.Copy; the theme items themselves stay shared, and only
    /// their containing list is new.
    /// </summary>
    public SettingsData Copy() => new(
        Global with { ModeOrder = Global.ModeOrder.ToArray(), ModeFiles = new(Global.ModeFiles) },
        Modes.Select(static mode => mode.Copy()).ToArray(),
        Themes with { Items = Themes.Items.ToArray() });
}
