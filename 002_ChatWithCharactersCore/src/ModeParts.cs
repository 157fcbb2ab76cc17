/*
 * Immutable settings records that give every value a default, so a record built with no arguments
 * is already a complete configuration and `with` expressions make changed copies.
 */
namespace ChatWithCharacters.Core;

public sealed record MediaSettings(string Path = "", string Fit = "contain", bool VideoMuted = true,
    double Zoom = 1.0, double PanX = 0.0, double PanY = 0.0);

public sealed record ChimeSettings(string Path = "media/chime/CwC_chime.wav", bool Enabled = true,
    bool OnSwitch = true, double DelaySeconds = 0.0, double Volume = 0.7);

/// <summary>
/// Unlike the positional records here, this one is filled through an object initializer with
/// init-only properties; AutoPlay defaults to false and Playlist to an empty list.
/// </summary>
public sealed record BgmSettings
{
    public IReadOnlyList<string> Playlist { get; init; } = [];
    public double Volume { get; init; } = 0.5;
    public bool AutoPlay { get; init; }
    public string PlayOrder { get; init; } = "repeat-all";
}

public sealed record BrowserSettings(string Kind = "default", string ExecutablePath = "",
    string StartUrl = "https://chatgpt.com/");

public sealed record PromptSettings(string Text = "", bool CopyOnStart = true, bool CopyOnSwitch = true);

public sealed record TextSettings(string Font = "Yu Gothic UI", double Scale = 1.0, string Weight = "Normal");
