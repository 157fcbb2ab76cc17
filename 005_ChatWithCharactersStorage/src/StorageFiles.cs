using System.Security.Cryptography;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

public interface ITransactionObserver { void Checkpoint(string checkpoint); }
public interface IPackageObserver { void Checkpoint(string checkpoint); }

public interface IPackageFiles
{
    Stream OpenRead(string path);
    Stream CreateNew(string path);
    void CommitFile(string temporary, string destination, bool overwrite);
    void DeleteFile(string path);
}

public interface IStorageFiles
{
    byte[] Read(string fullPath);
    void WriteAtomic(string fullPath, byte[] bytes);
    void MoveDirectory(string sourceFull, string destinationFull);
    void DeleteFile(string fullPath);
}

public sealed class PhysicalStorageFiles : IStorageFiles
{
    public byte[] Read(string fullPath) => File.ReadAllBytes(fullPath);
    /// <summary>
    /// Writes a temporary file beside the target and moves it over, so a crash leaves either the
    /// old or the new content, never a torn file. Missing parent folders are created.
    /// </summary>
    public void WriteAtomic(string fullPath, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        var temporary = $"{fullPath}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temporary, fullPath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    public void MoveDirectory(string sourceFull, string destinationFull)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationFull)!);
        Directory.Move(sourceFull, destinationFull);
    }
    public void DeleteFile(string fullPath) => File.Delete(fullPath);
}

public sealed class SystemClock : IClock { public DateTimeOffset UtcNow => DateTimeOffset.UtcNow; }

public static class FileHashes
{
    /// <summary>Lowercase SHA-256 hex, the form SaveTransaction's journal check expects.</summary>
    public static string Of(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));
}

public static class ReleaseInfo
{
    public const string Version = "1.0.0";
    public const string BuildStage = "release-candidate";
}
