namespace ChatWithCharacters.Core;

public sealed record GlobalSettings
{
    public string Format { get; init; } = SettingsFormat.Global;
    public int SchemaVersion { get; init; } = SettingsFormat.Schema;
    public IReadOnlyList<Guid> ModeOrder { get; init; } = [];
    /// <summary>
    /// Maps a mode's id to its file under modes/, named by SettingsValidation.FileName.
    /// </summary>
    public Dictionary<Guid, string> ModeFiles { get; init; } = [];
    public Guid DefaultModeId { get; init; }
    public Guid LastModeId { get; init; }
    public string StartupBehavior { get; init; } = "select";
    public double ModeFadeSeconds { get; init; } = 1;
    public double ExitFadeSeconds { get; init; } = 1;
}

/// <summary>
/// The browser window the program opened itself: only this window is treated as owned.
/// </summary>
public sealed record BrowserWindowIdentity(int ProcessId, nint WindowHandle);
