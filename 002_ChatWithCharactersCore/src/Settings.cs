/*
 * Immutable records hold theme and window-layout settings, plus a list of named color presets. A
 * theme carries a built-in id with an optional palette and preset id, and the preset list stamps
 * its format and schema version from SettingsFormat.
 */
namespace ChatWithCharacters.Core;

public sealed record ColorPalette(
    string Background,
    string Panel,
    string Text,
    string SecondaryText,
    string Accent,
    string Button,
    string ButtonText);

public sealed record ThemeSettings(
    string BuiltInId = "night-blue",
    ColorPalette? Palette = null,
    Guid? PresetId = null);

public sealed record LayoutSettings(
    double X = 80,
    double Y = 80,
    double Width = 1280,
    double Height = 800,
    bool Maximized = false,
    double ImageWidthRatio = 0.35,
    double BgmHeight = 120);

public sealed record ThemePreset(
    Guid Id,
    string Name,
    ColorPalette Palette);

public sealed record ThemePresets
{
    public string Format { get; init; } = SettingsFormat.Themes;
    public int SchemaVersion { get; init; } = SettingsFormat.Schema;
    /// <summary>
    /// Items defaults to an empty array rather than null when no list is initialized.
    /// </summary>
    public IReadOnlyList<ThemePreset> Items { get; init; } = Array.Empty<ThemePreset>();
}
