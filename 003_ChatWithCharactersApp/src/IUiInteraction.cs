namespace ChatWithCharacters.App;

using ChatWithCharacters.Storage;

/// <summary>Dialog boundary used by the app service while preserving headless smoke decisions.</summary>
public interface IUiInteraction
{
    /// <summary>
    /// Each dialog goes through this interface so smoke runs can supply fixed answers instead of
    /// showing windows.
    /// </summary>
    bool Confirm(string message, string confirmLabel = "実行する");
    string? Conflict(SettingsConflictException conflict);
    string? Name(string initial);
    string[] OpenFiles(string kind, bool multiple = false, string? initialDirectory = null);
    string? SaveFile(string name);
    string? Color(string current);
}
