namespace ChatWithCharacters.Core;

public sealed class PortablePaths
{
    PortablePaths(string root)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        Diagnostics = Path.Combine(Root, ".work", "diagnostics");
    }
    public string Root { get; }
    /// <summary>
    /// The folder the launcher also writes its diagnostic failures to.
    /// </summary>
    public string Diagnostics { get; }
    /// <summary>
    /// The launcher passes the portable root in CWC_ROOT; a development run uses the application
    /// directory itself.
    /// </summary>
    public static PortablePaths FromApplicationDirectory(string applicationDirectory)
        => new(Environment.GetEnvironmentVariable("CWC_ROOT") is { Length: > 0 } root ? root : applicationDirectory);
    public string ResolveInside(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(Root, relative.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar)));
        if (Path.IsPathRooted(relative) || !full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("ポータブルフォルダの外を指すパスです: " + relative);
        return full;
    }
}
