/*
 * Converts media paths between absolute form and a stored form, and back again. Paths under the
 * portable root are saved as relative strings with forward slashes. Other paths are kept absolute
 * after SettingsValidation.AssetPath checks them. Resolve reverses this.
 */
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

/// <summary>変更可能な媒体をPortable Root相対で保存/復元します。</summary>
public static class AssetPaths
{
    /// <summary>ルート内の絶対パスは相対化し、外部は絶対パスで保持します。相対パスは拒否します。</summary>
    public static string Store(PortablePaths paths, string absolute)
    {
        if (!Path.IsPathFullyQualified(absolute)) { throw new ArgumentException("絶対パスが必要です。"); }
        var full = Path.GetFullPath(absolute);
        var relative = Path.GetRelativePath(paths.Root, full);
        // A rooted result (for example, on another drive) or one starting with ".." means the path
        // lies outside the root.
        if (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return Path.GetRelativePath(paths.Root, new StorageGuard(paths).PathInside(relative)).Replace('\\', '/');
        }
        SettingsValidation.AssetPath(full);
        return full;
    }

    /// <summary>相対値はルート内、絶対値は外部媒体として復元します。</summary>
    public static string Resolve(PortablePaths paths, string stored)
    {
        SettingsValidation.AssetPath(stored);
        return Path.IsPathFullyQualified(stored)
            ? Path.GetFullPath(stored)
            : new StorageGuard(paths).PathInside(stored);
    }
}
