/*
 * Exports one mode from a settings session as a zip package, and imports such a package into a
 * work area that it then hands to the session. Export copies the session's current data under the
 * session's operation gate. It resolves each material reference to a file and gives each distinct
 * file a random assets/ entry name. It writes the mode JSON, the assets and a package.json
 * manifest into a temporary file beside the destination, validates that file and then moves it
 * into place. Import validates the zip into a freshly created owned work area, points the mode's
 * references under that area and passes a PendingModeImport to the session. Disk access and
 * progress checkpoints go through IPackageFiles and IPackageObserver, and their defaults are the
 * physical file system and a no-op.
 */
using System.IO.Compression;
using ChatWithCharacters.Core;

namespace ChatWithCharacters.Storage;

/// <summary>
/// Default observer when none is supplied; every checkpoint is ignored.
/// </summary>
public sealed class NullPackageObserver:IPackageObserver
{
 public void Checkpoint(string checkpoint){}
}
/// <summary>
/// Default file access. CreateNew uses FileMode.CreateNew, so an existing file with the temporary
/// name makes it throw instead of being overwritten.
/// </summary>
public sealed class PhysicalPackageFiles:IPackageFiles
{
 public Stream OpenRead(string path)=>new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65_536,FileOptions.SequentialScan);
 public Stream CreateNew(string path)=>new FileStream(path,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None,65_536);
 public void CommitFile(string temporary,string destination,bool overwrite)=>File.Move(temporary,destination,overwrite);
 public void DeleteFile(string path)=>File.Delete(path);
}
public sealed partial class ModePackageService
{
 private readonly PortablePaths paths;
 private readonly ModePackageLimits limits;
 private readonly IPackageFiles files;
 private readonly IPackageObserver observer;
 /// <summary>
 /// Limits are validated here, so bad limits fail at construction instead of partway through an
 /// export.
 /// </summary>
 public ModePackageService(PortablePaths paths,ModePackageLimits? limits=null,IPackageFiles? files=null,IPackageObserver? observer=null)
 {
  this.paths=paths;this.limits=limits??new();this.limits.Validate();this.files=files??new PhysicalPackageFiles();this.observer=observer??new NullPackageObserver();
 }
 public async Task<PackageExportResult> ExportAsync(SettingsSession session,Guid modeId,string destination,bool overwrite=false,CancellationToken cancellationToken=default)
 {
  // The gate serialises package operations on one session and is released in finally even when the
  // export fails.
  await session.OperationGate.WaitAsync(cancellationToken);
  // Copy gives the background export a snapshot that later edits cannot change. Single throws if
  // modeId matches no mode or more than one.
  try{CheckSession(session);var data=session.Workspace.Current.Copy();var mode=data.Modes.Single(m=>m.Id==modeId);
   return await Task.Run(()=>Export(session,data.Themes,mode,destination,overwrite,cancellationToken),cancellationToken);
  }finally{session.OperationGate.Release();}
 }
 public async Task<ModeSettings> ImportAsync(SettingsSession session,string zipPath,CancellationToken cancellationToken=default)
 {
  // pending is non-null only between a successful Read and the hand-off to the session, and
  // finally discards it only in that window.
  await session.OperationGate.WaitAsync(cancellationToken);PendingModeImport? pending=null;
  try
  {
   CheckSession(session);PackageSafety.Require(!session.Baseline.ReadOnly,"読取り専用の設定へモードを追加できません。");
   PackageSafety.Require(session.Workspace.Current.Modes.Count<SettingsFormat.MaxModes,"モードは最大20件です。");
   pending=await Task.Run(()=>Read(zipPath,cancellationToken),cancellationToken);
   // Cancellation is checked before AddImport. After that the session owns the import and pending
   // is cleared so it is not discarded.
   cancellationToken.ThrowIfCancellationRequested();session.AddImport(pending);ModeSettings mode=pending.Mode;pending=null;return mode;
  }
  finally{try{if(pending!=null)await pending.DiscardAsync();}finally{session.OperationGate.Release();}}
 }
 private void CheckSession(SettingsSession session)
  =>PackageSafety.Require(session.Paths!=null&&session.Paths.Root.Equals(paths.Root,StringComparison.OrdinalIgnoreCase),"設定セッションとZIPの保存先が一致しません。");
 /// <summary>
 /// Empty paths are dropped, but duplicates remain; callers apply Distinct where needed.
 /// </summary>
 internal static IEnumerable<string> References(ModeSettings mode)=>new[]{mode.Media.Path,mode.Chime.Path}.Concat(mode.Bgm.Playlist).Where(path=>path.Length>0);
 private PackageExportResult Export(SettingsSession session,ThemePresets themes,ModeSettings source,string destination,bool overwrite,CancellationToken cancellationToken)
 {
  SettingsValidation.Mode(source);PackageSafety.NoLinks(destination);PackageSafety.Require(destination.EndsWith(".cwc-mode.zip",StringComparison.OrdinalIgnoreCase),"書出し先には.cwc-mode.zipを指定してください。");
  ProtectDefinitions(destination);PackageSafety.Require(Directory.Exists(Path.GetDirectoryName(destination)),"書出し先フォルダがありません。");
  if(File.Exists(destination)&&!overwrite)throw new IOException("同名のZIPがあります。上書きには明示確認が必要です。");
  // Only playlist entries must be non-empty, because an empty Media or Chime path just means no
  // file, while an empty playlist item is rejected.
  PackageSafety.Require(source.Bgm.Playlist.All(p=>p.Length>0),"空のBGM素材参照があります。");var references=References(source).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  var resolved=references.ToDictionary(path=>path,session.ResolveMaterial,StringComparer.OrdinalIgnoreCase);
  var missing=resolved.Where(pair=>!File.Exists(pair.Value)).Select(pair=>pair.Key).ToArray();if(missing.Length>0)throw new MissingPackageAssetsException(missing);
  var archivePaths=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);var mapped=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  // References that resolve to the same full path share one entry. For example, Media and Chime
  // both resolving to a.mp3 give one archive file and two entries in mapped.
  foreach(var (reference,full) in resolved){PackageSafety.NoLinks(full);if(!archivePaths.TryGetValue(full,out var archivePath)){var extension=Path.GetExtension(full).ToLowerInvariant();PackageSafety.Require(PackageSafety.Extensions.Contains(extension),"未対応の素材拡張子です。実行形式は書き出せません。");archivePath="assets/"+Guid.NewGuid().ToString("N")+extension;archivePaths.Add(full,archivePath);}mapped.Add(reference,archivePath);}
  // The 2 counts mode.cwc-mode.json and package.json.
  PackageSafety.Require(archivePaths.Count+2<=limits.MaxEntries,"ZIPのファイル数が上限を超えています。");
  // The exported mode gets a fixed Id, archive-relative paths and default browser settings. Its
  // palette is resolved and written inline with PresetId cleared, so the package does not depend
  // on the exporter's theme presets.
  byte[] modeJson=SettingsJson.Encode(source with{Id=new Guid("00000000-0000-0000-0000-000000000001"),Media=source.Media with{Path=MapReference(source.Media.Path)},Chime=source.Chime with{Path=MapReference(source.Chime.Path)},
   Bgm=source.Bgm with{Playlist=source.Bgm.Playlist.Select(MapReference).ToArray()},Browser=new BrowserSettings("default","",source.Browser.StartUrl),Theme=source.Theme with{Palette=ThemeCatalog.Resolve(source.Theme,themes),PresetId=null}});
  PackageSafety.Require(modeJson.Length<=limits.MaxJsonBytes,"モードJSONが上限を超えています。");
  // total starts at the JSON size so that the asset copies and the manifest are counted against
  // one MaxTotalBytes budget.
  string temporary=destination+"."+Guid.NewGuid().ToString("N")+".tmp";long total=modeJson.Length;var assets=new List<PackageAsset>();bool created=false;
  try
  {
  // created becomes true only after CreateNew succeeds, so finally deletes only a temporary file
  // this call made.
  using(var fileStream=files.CreateNew(temporary))
  {created=true;
   using(var archive=new ZipArchive(fileStream,ZipArchiveMode.Create,true)){WriteJson(archive,"mode.cwc-mode.json",modeJson);
    foreach(var(full,name) in archivePaths)
    {cancellationToken.ThrowIfCancellationRequested();PackageSafety.NoLinks(full);using var input=files.OpenRead(full);PackageSafety.Require(input.Length<=limits.MaxAssetBytes,"素材が単体サイズ上限を超えています。");using var output=NewEntry(archive,name).Open();
     // The check is written as count > MaxTotal − total so that total + count is never formed.
     // With MaxTotalBytes 100, total 90 and a 15-byte chunk, 15 > 10 rejects the chunk.
     var result=PackageSafety.Copy(input,output,limits.MaxAssetBytes,count=>{if(count>limits.MaxTotalBytes-total)return false;total+=count;return true;},cancellationToken,observer,true);
     // When several references share this file, the display name comes from the first reference
     // that resolves to it.
     PackageSafety.Require(result.Bytes>0,"空の素材ファイルは書き出せません。");var reference=resolved.First(pair=>pair.Value.Equals(full,StringComparison.OrdinalIgnoreCase)).Key;assets.Add(new(name,session.MaterialDisplayName(reference),result.Bytes,result.Sha256));observer.Checkpoint("ExportAsset");}
    var manifestBytes=SettingsJson.Encode(new ModePackageManifest{ModeBytes=modeJson.Length,ModeSha256=FileHashes.Of(modeJson),Assets=assets});
    PackageSafety.Require(manifestBytes.Length<=limits.MaxJsonBytes&&total+manifestBytes.Length<=limits.MaxTotalBytes,"ZIPのJSONまたは全体サイズが上限を超えています。");
    WriteJson(archive,"package.json",manifestBytes);
   }
   // A physical file is flushed through to disk before it is re-read and moved; other streams get
   // a plain Flush.
   if(fileStream is FileStream physical)physical.Flush(true);else fileStream.Flush();
  }
  // The finished temporary zip is re-read and checked by the same ValidateArchive used for import,
  // with no work area passed.
  observer.Checkpoint("ExportWritten");ValidateArchive(temporary,null,cancellationToken);observer.Checkpoint("ExportValidated");cancellationToken.ThrowIfCancellationRequested();
  // Links are re-checked right before the move. Clearing created afterwards stops finally from
  // touching the committed path.
  PackageSafety.NoLinks(destination);PackageSafety.NoLinks(temporary);files.CommitFile(temporary,destination,overwrite);created=false;
  return new PackageExportResult(destination,assets.Count,assets.Sum(asset=>asset.Bytes));
  }finally{if(created&&File.Exists(temporary)){PackageSafety.NoLinks(temporary);files.DeleteFile(temporary);}}
  // Every non-empty reference was added to mapped above, so the lookup cannot miss.
  string MapReference(string path)=>path.Length==0?"":mapped[path];
 }
 private void ProtectDefinitions(string destination)
 {
  // Paths outside the root pass. Inside the root, a first segment such as "modes" in
  // modes/x.cwc-mode.zip is refused, while exports/x.cwc-mode.zip is allowed.
  string relative=Path.GetRelativePath(paths.Root,Path.GetFullPath(destination)).Replace('\\','/');
  if(relative.StartsWith("../",StringComparison.Ordinal)||Path.IsPathRooted(relative))return;
  ReadOnlySpan<string> protectedRoots=["_internal","modes",".work","logs","backups"];string first=relative.Split('/')[0];
  PackageSafety.Require(!protectedRoots.Contains(first,StringComparer.OrdinalIgnoreCase),"アプリの管理領域にはZIPを書き出せません。");
 }
 private PendingModeImport Read(string zipPath,CancellationToken cancellationToken)
 {
  // Each import gets new instance and mode ids. The area exists before the try so the catch can
  // discard it.
  PackageSafety.NoLinks(zipPath);var instanceId=Guid.NewGuid();var modeId=Guid.NewGuid();var area=OwnedWorkArea.Create(paths,instanceId,modeId);
  try
  {
   var(modeSettings,manifest)=ValidateArchive(zipPath,area,cancellationToken);new PhysicalStorageFiles().WriteAtomic(new StorageGuard(paths).PathInside(area.RelativeDirectory+"/payload/"+MaterialIndex.FileName),SettingsJson.Encode(new MaterialIndex(MaterialIndex.Identifier,SettingsFormat.Schema,modeId,manifest.Assets)));
   // The mode takes the new modeId, and each non-empty reference is prefixed with the area's
   // placement destination before the final validation.
   var physical=modeSettings with{Id=modeId,Media=modeSettings.Media with{Path=MapReference(modeSettings.Media.Path)},Chime=modeSettings.Chime with{Path=MapReference(modeSettings.Chime.Path)},
    Bgm=modeSettings.Bgm with{Playlist=modeSettings.Bgm.Playlist.Select(MapReference).ToArray()}};SettingsValidation.Mode(physical);
   return new PendingModeImport(paths,area,physical,manifest.Assets);
  }catch{var lockLease=SettingsLock.AcquireAsync(paths,TimeSpan.FromSeconds(5)).GetAwaiter().GetResult();try{area.Discard();}finally{lockLease.DisposeAsync().AsTask().GetAwaiter().GetResult();}throw;}
  string MapReference(string path)=>path.Length==0?"":area.Placement.Destination+"/"+path;
 }
 private static ZipArchiveEntry NewEntry(ZipArchive archive,string name)
 {
  // A fixed timestamp and zero external attributes keep local file times and attributes out of the
  // archive.
  var entry=archive.CreateEntry(name,CompressionLevel.Optimal);entry.LastWriteTime=new DateTimeOffset(2000,1,1,0,0,0,TimeSpan.Zero);entry.ExternalAttributes=0;return entry;
 }
 private static void WriteJson(ZipArchive archive,string name,byte[] bytes){using var stream=NewEntry(archive,name).Open();stream.Write(bytes);}
}
/// <summary>
/// Summary of a committed export: the destination path, how many distinct asset files were written
/// and their total bytes.
/// </summary>
public sealed record PackageExportResult(string Path,int AssetCount,long AssetBytes);
/// <summary>
/// A source and destination path pair for placing material.
/// </summary>
public sealed record AssetPlacement(string Source,string Destination);
/// <summary>
/// Ties a work area to the format, operation, instance and mode that created it.
/// </summary>
internal sealed record WorkOwner(string Format,Guid OperationId,Guid InstanceId,Guid ModeId);
