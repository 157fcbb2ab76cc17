/*
 * Defines the JSON records and size limits for a mode package ZIP, plus the package's exceptions.
 * It also recovers an imported asset's original file name from the asset-index.json stored beside
 * it. DisplayName first turns the stored path into root-relative form. Only when that form matches
 * the imported-media layout does it read and check the index and return the recorded name.
 * Otherwise, or when no index file exists, it returns the stored path's file name.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

internal sealed record MaterialIndex(string Format, int SchemaVersion, Guid ModeId, IReadOnlyList<PackageAsset> Assets)
{
    internal const string Identifier = "chat-with-characters-material-index";
    internal const string FileName = "asset-index.json";

    internal static string DisplayName(PortablePaths paths, string stored)
    {
        // An absolute path under the root becomes relative here. An absolute path outside the root
        // stays absolute and then fails the regex.
        var relative = Path.IsPathFullyQualified(stored)
            ? AssetPaths.Store(paths, stored)
            : stored.Replace('\\', '/');
        // For example, "media/imported/<32 hex>/assets/<32 hex>.png" matches: "id" captures the
        // folder name and "asset" captures the "assets/...png" part.
        var match = Regex.Match(
            relative,
            "^media/imported/(?<id>[0-9a-f]{32})/(?<asset>assets/[0-9a-f]{32}\\.[a-z0-9]{2,5})$",
            RegexOptions.IgnoreCase);
        if (!match.Success) { return Path.GetFileName(stored); }
        var indexPath = new StorageGuard(paths).PathInside($"media/imported/{match.Groups["id"].Value}/{FileName}");
        if (!File.Exists(indexPath)) { return Path.GetFileName(stored); }
        var index = PackageSafety.Json<MaterialIndex>(new PhysicalStorageFiles().Read(indexPath), Identifier,
            "modeId", "assets");
        // The index must belong to the same folder: its ModeId in 32-digit "N" form is compared
        // with the captured id, ignoring case.
        PackageSafety.Require(index.ModeId.ToString("N").Equals(match.Groups["id"].Value, StringComparison.OrdinalIgnoreCase) && index.Assets is not null, "素材の表示名情報が不正です。");
        PackageSafety.Require(index.Assets.Count <= 10000 && index.Assets.All(asset => asset is not null), "素材の表示名情報が不正です。");
        var matches = index.Assets.Where(asset => string.Equals(asset.Path, match.Groups["asset"].Value, StringComparison.OrdinalIgnoreCase)).ToArray();
        // If the path has no entry or more than one entry, this throws instead of picking a name.
        PackageSafety.Require(matches.Length == 1, "素材の表示名情報に参照がないか、重複しています。");
        PackageSafety.DisplayName(matches[0].OriginalName);
        return matches[0].OriginalName;
    }
}

/// <summary>配布ZIPの実体サイズ/展開後サイズ/項目数の上限です。</summary>
public sealed record ModePackageLimits
{
    public int MaxEntries { get; init; } = 10_000;
    /// <summary>
    /// The default is 8 GiB. MaxArchiveBytes adds 32 MiB to this value for the ZIP's own overhead.
    /// </summary>
    public long MaxTotalBytes { get; init; } = 8L * 1_073_741_824L;
    public long MaxAssetBytes { get; init; } = 4L * 1_073_741_824L;
    public int MaxJsonBytes { get; init; } = 4 * 1024 * 1024;

    /// <summary>全メディアの展開後サイズの上限に、圧縮ZIPのヘッダ/中央ディレクトリ分の余白を加えたものです。</summary>
    internal long MaxArchiveBytes => MaxTotalBytes + 32L * 1024 * 1024;

    internal void Validate()
    {
        // Every limit must be at least 1 (MaxEntries at least 2) and no larger than its default,
        // so callers can lower limits but never raise them.
        if (MaxEntries is < 2 or > 10_000 || MaxTotalBytes is < 1 or > 8L * 1_073_741_824L ||
            MaxAssetBytes is < 1 or > 4L * 1_073_741_824L ||
            MaxJsonBytes is < 1 or > 4 * 1024 * 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(ModePackageLimits));
        }
    }
}

/// <summary>素材1件の相対パス/表示名/サイズ/SHA256です。</summary>
public sealed record PackageAsset(string Path, string OriginalName, long Bytes, string Sha256);

/// <summary>配布ZIPのmanifest本体です。</summary>
public sealed record ModePackageManifest
{
    public const string Identifier = "chat-with-characters-mode-package";
    public string Format { get; init; } = Identifier;
    public int SchemaVersion { get; init; } = 1;
    public string ProductVersion { get; init; } = ReleaseInfo.Version;
    public string ModeFile { get; init; } = "mode.cwc-mode.json";
    public long ModeBytes { get; init; }
    public string ModeSha256 { get; init; } = "";
    public IReadOnlyList<PackageAsset> Assets { get; init; } = [];
}

/// <summary>配布ZIP処理の例外です。</summary>
public class ModePackageException : Exception
{
    public ModePackageException(string message, Exception? error = null) : base(message, error) { }
}

/// <summary>書き出し時、参照している素材がない場合の失敗です。欠落した素材の一覧を持ちます。</summary>
public sealed class MissingPackageAssetsException : ModePackageException
{
    public MissingPackageAssetsException(IReadOnlyList<string> missing) : base("参照する素材がありません。ZIPを書き出していません。") => Missing = missing;
    public IReadOnlyList<string> Missing { get; }
}
