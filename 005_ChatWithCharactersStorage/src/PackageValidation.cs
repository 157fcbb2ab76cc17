using System.IO.Compression;
using System.Text.Json;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

public sealed partial class ModePackageService
{
    /// <summary>
    /// Reads back what Export writes: the archive is preflighted, every entry checked, the manifest
    /// and mode file parsed and matched against their sizes and hashes, and every asset copied under
    /// the limits and matched against its size, SHA-256 and CRC. With an area the assets land in
    /// area.Payload; without one (Export's re-check) they are only verified.
    /// </summary>
    private (ModeSettings Mode, ModePackageManifest Manifest) ValidateArchive(string zipPath, OwnedWorkArea? area, CancellationToken cancellationToken)
    {
        try
        {
            using var stream = files.OpenRead(zipPath);
            PackageSafety.Preflight(stream, limits, cancellationToken);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read, true);
            foreach (var entry in archive.Entries) PackageSafety.Entry(entry);
            PackageSafety.Require(archive.Entries.Select(entry => entry.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == archive.Entries.Count, "ZIP内の項目名が重複しています。");
            long total = 0;
            bool Budget(long count) { if (count > limits.MaxTotalBytes - total) return false; total += count; return true; }
            byte[] Json(string name)
            {
                var entry = archive.GetEntry(name) ?? throw new ModePackageException(name + " がありません。");
                using var input = entry.Open(); using var output = new MemoryStream();
                var copied = PackageSafety.Copy(input, output, limits.MaxJsonBytes, Budget, cancellationToken, observer, false);
                PackageSafety.Require(copied.Crc == entry.Crc32, "ZIP内のJSONが破損しています。");
                return output.ToArray();
            }
            var manifest = PackageSafety.Json<ModePackageManifest>(Json("package.json"), ModePackageManifest.Identifier, "modeFile", "modeBytes", "modeSha256", "assets");
            PackageSafety.Require(manifest.ModeFile == "mode.cwc-mode.json" && manifest.Assets is { } assets && assets.All(asset => asset is not null), "package.jsonの内容が不正です。");
            var modeBytes = Json(manifest.ModeFile);
            PackageSafety.Require(modeBytes.Length == manifest.ModeBytes && FileHashes.Of(modeBytes) == manifest.ModeSha256, "モードJSONが改ざん・破損しています。");
            var mode = PackageSafety.Json<ModeSettings>(modeBytes, SettingsFormat.Mode, "id", "name");
            SettingsValidation.Mode(mode);
            foreach (var asset in manifest.Assets)
            {
                PackageSafety.AssetName(asset.Path); PackageSafety.DisplayName(asset.OriginalName);
                PackageSafety.Require(asset.Bytes > 0 && asset.Bytes <= limits.MaxAssetBytes, "素材の記録が不正です。");
            }
            // Each entry besides the two JSON files is listed exactly once, and the mode refers
            // only to listed assets.
            PackageSafety.Require(manifest.Assets.Select(asset => asset.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() == manifest.Assets.Count
                && archive.Entries.Count == manifest.Assets.Count + 2
                && References(mode).All(reference => manifest.Assets.Any(asset => asset.Path == reference)), "ZIP内の素材と一覧が一致しません。");
            if (area is not null) Directory.CreateDirectory(Path.Combine(area.Payload, "assets"));
            foreach (var asset in manifest.Assets)
            {
                var entry = archive.GetEntry(asset.Path) ?? throw new ModePackageException("一覧の素材がZIPにありません。");
                using var input = entry.Open();
                using var output = area is null ? Stream.Null : files.CreateNew(new StorageGuard(paths).PathInside($"{area.RelativeDirectory}/payload/{asset.Path}"));
                var copied = PackageSafety.Copy(input, output, asset.Bytes, Budget, cancellationToken, observer, true);
                PackageSafety.Require(copied.Bytes == asset.Bytes && copied.Sha256 == asset.Sha256 && copied.Crc == entry.Crc32, "素材が改ざん・破損しています。");
                observer.Checkpoint("ImportAsset");
            }
            return (mode, manifest);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException or JsonException
            or UnsupportedSettingsException or SettingsValidationException)
        {
            // Every failure reaches the caller as a ModePackageException; cancellation passes through.
            throw new ModePackageException("ZIPを読み込めません。" + error.Message, error);
        }
    }
}
