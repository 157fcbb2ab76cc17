using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

/// <summary>
/// Keeps every file operation inside the portable root.
/// </summary>
public sealed class StorageGuard(PortablePaths paths)
{
    /// <summary>
    /// Accepts '/' or the OS separator; a rooted path or one whose ".." segments leave Root throws.
    /// </summary>
    public string PathInside(string relative) => paths.ResolveInside(relative);

    /// <summary>
    /// Deletes a folder only when it holds the marker file its owner wrote, so a foreign or
    /// mistyped folder is refused rather than removed.
    /// </summary>
    public void DeleteOwnedTree(string relativeDirectory, string markerFileName)
    {
        var directory = PathInside(relativeDirectory);
        if (!File.Exists(PathInside($"{relativeDirectory}/{markerFileName}")))
            throw new IOException("管理記録のないフォルダは削除しません: " + relativeDirectory);
        Directory.Delete(directory, true);
    }
}

public static class WriteAccessProbe
{
    /// <summary>
    /// The App's own version of the launcher's VerifyWriteAccess: a uniquely named probe file,
    /// flushed to disk and deleted on close, so a read-only or full folder fails at startup.
    /// </summary>
    public static void Verify(PortablePaths paths)
    {
        try
        {
            using var stream = new FileStream(Path.Combine(paths.Root, $".cwc-write-{Guid.NewGuid():N}.tmp"), FileMode.CreateNew, FileAccess.ReadWrite,
                FileShare.None, 1, FileOptions.WriteThrough | FileOptions.DeleteOnClose);
            stream.WriteByte(67);
            stream.Flush(true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new IOException("実行フォルダへ書き込めません。ZIPをDocuments等の書込み可能なフォルダへ展開してください。", error);
        }
    }
}
