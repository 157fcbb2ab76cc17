/*
 * Commits a batch of definition-file writes or deletes, plus directory moves of imported assets,
 * as one recoverable transaction under the storage root. Commit validates the plan and stages old
 * and new bytes in a per-transaction work directory. It then writes a Prepared journal, copies old
 * files into a Pending backup generation, moves the assets, applies the file changes and marks the
 * journal Committed. A failure before that point rolls back from the staged snapshots; after it,
 * the work directory is archived into the backup generation and older generations are trimmed.
 * Recover handles journals left behind by an interrupted run.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using ChatWithCharacters.Core;
namespace ChatWithCharacters.Storage;

public sealed class SaveTransaction
{
    private readonly StorageGuard guard;
    private readonly IStorageFiles files;
    private readonly IClock clock;
    private readonly ITransactionObserver observer;
    /// <summary>
    /// Null collaborators fall back to the physical file system, the system clock and a no-op
    /// observer.
    /// </summary>
    public SaveTransaction(PortablePaths paths, IStorageFiles? files = null, IClock? clock = null, ITransactionObserver? observer = null)
    {
        guard = new StorageGuard(paths); this.files = files ?? new PhysicalStorageFiles(); this.clock = clock ?? new SystemClock(); this.observer = observer ?? new NullTransactionObserver();
    }

    /// <summary>
    /// Keys are relative definition paths, and a null value deletes that file. A call with no
    /// changes and no assets returns before any directory is created.
    /// </summary>
    public void Commit(IReadOnlyDictionary<string, byte[]?> changes, IReadOnlyList<AssetPlacement>? assets = null)
    {
        assets ??= [];
        if (changes.Count == 0 && assets.Count == 0) return;
        // The limits are 50 changes and 20 assets. Duplicates are checked case-insensitively, so
        // "Settings.json" and "settings.json" count as one distinct key and the plan is rejected.
        if (changes.Count > 50 || assets.Count > 20 || changes.Keys.Distinct(StringComparer.OrdinalIgnoreCase).Count() != changes.Count || assets.Select(static a => a.Source).Distinct(StringComparer.OrdinalIgnoreCase).Count() != assets.Count ||
            assets.Select(static a => a.Destination).Distinct(StringComparer.OrdinalIgnoreCase).Count() != assets.Count)
            throw new RecoveryRequiredException("保存対象の件数または素材の重複が不正です。");
        // Null values are deletions and skip the size check; 4194304 bytes is the 4 MiB limit the
        // message states.
        if (changes.Values.Any(static bytes => bytes is not null && bytes.Length > 4194304)) throw new InvalidDataException("保存JSONは4 MiB以下である必要があります。");
        // All of the validation runs before the work directory exists, so a rejected plan leaves
        // nothing on disk.
        foreach (var path in changes.Keys) ValidateDefinitionPath(path);
        foreach (var asset in assets) ValidateAsset(asset, beforeMove: true);
        // The same id, in 32-digit "N" form, names the work directory, the backup generation and
        // any recovery directory.
        var id = Guid.NewGuid(); var work = $".work/transactions/{id:N}"; Directory.CreateDirectory(guard.PathInside(work));
        TransactionJournal? journal = null; var committed = false;
        try
        {
            var entries = new List<TransactionEntry>();
            // Ordinal key order makes index assignment deterministic, and each index becomes the
            // file name of that entry's staged snapshots.
            foreach (var (relative, bytes) in changes.OrderBy(static pair => pair.Key, StringComparer.Ordinal))
            {
                // A missing target gives a null old hash, which later means the file must be
                // absent again on rollback.
                var fullPath = guard.PathInside(relative); var old = File.Exists(fullPath) ? files.Read(fullPath) : null; var index = entries.Count;
                if (old != null) files.WriteAtomic(guard.PathInside($"{work}/old/{index}.bin"), old);
                if (bytes != null) files.WriteAtomic(guard.PathInside($"{work}/new/{index}.bin"), bytes);
                entries.Add(new(relative, old is null ? null : FileHashes.Of(old), bytes is null ? null : FileHashes.Of(bytes), index));
            }
            observer.Checkpoint("Staged");
            // The journal is written only after every snapshot is staged. A crash before this
            // leaves a directory without transaction.json, which Recover skips, and the catch
            // below rolls back only once journal is set.
            journal = new TransactionJournal("chat-with-characters-transaction", id, "Prepared", entries, assets);
            WriteJournal(work, journal); observer.Checkpoint("Prepared");
            var generation = $"backups/saves/{id:N}";
            // The generation starts as Pending and is rewritten as Complete by ArchiveCommitted;
            // TrimBackups counts only Complete generations.
            files.WriteAtomic(guard.PathInside(generation + "/generation.json"), SettingsJson.Encode(new BackupGeneration("chat-with-characters-backup", id, "Pending", clock.UtcNow)));
            // Backups are taken only for files that existed, read through ReadVerified so a
            // corrupted snapshot aborts the commit.
            foreach (var entry in entries.Where(static item => item.OldHash is not null))
                files.WriteAtomic(guard.PathInside(generation + "/files/" + entry.Path), ReadVerified($"{work}/old/{entry.Index}.bin", entry.OldHash!));
            observer.Checkpoint("BackedUp");
            for (int index = 0; index < assets.Count; index++)
            {
                // Each asset is revalidated just before its move, because the directories may have
                // changed since the first check.
                var asset = assets[index]; ValidateAsset(asset, beforeMove: true);
                files.MoveDirectory(guard.PathInside(asset.Source), guard.PathInside(asset.Destination));
                observer.Checkpoint($"Asset:{index}");
            }
            foreach (var entry in entries)
            {
                // A target whose hash no longer matches its staged old state was changed by
                // someone else, and the transaction rolls back instead of overwriting it.
                if (CurrentHash(entry.Path) != entry.OldHash) throw new RecoveryRequiredException("保存中に対象ファイルが外部で変更されました。");
                if (entry.NewHash is null) files.DeleteFile(guard.PathInside(entry.Path));
                else files.WriteAtomic(guard.PathInside(entry.Path), ReadVerified($"{work}/new/{entry.Index}.bin", entry.NewHash));
                observer.Checkpoint($"Applied:{entry.Index}");
            }
            observer.Checkpoint("BeforeCommit");
            // committed becomes true only after the Committed journal is on disk; from then on no
            // exception triggers a rollback.
            journal = journal with { State = "Committed" }; WriteJournal(work, journal); committed = true; observer.Checkpoint("Committed");
        }
        catch (Exception error) when (!committed)
        {
            // If rollback succeeds, the original error is rethrown. If rollback fails, both errors
            // are kept together and recovery is flagged as required.
            if (journal is not null) { try { Rollback(work, journal); } catch (Exception rollbackError) { throw new RecoveryRequiredException("保存の復旧が完了していません。元データと記録を保持して書込みを停止します。", new AggregateException(error, rollbackError)); } }
            throw;
        }
        catch (IOException) when (committed) { }
        finally { if (committed && journal is not null) { try { ArchiveCommitted(work, journal); } catch (IOException) { } } }
    }

    /// <summary>
    /// Directories are handled in ordinal name order. Names that are not "N"-form GUIDs, and
    /// directories without a journal, are skipped.
    /// </summary>
    public void Recover()
    {
        var transactions = guard.PathInside(".work/transactions");
        if (!Directory.Exists(transactions)) return;
        foreach (var directory in Directory.EnumerateDirectories(transactions).OrderBy(static path => path, StringComparer.Ordinal))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out var id)) continue;
            var relative = $".work/transactions/{id:N}"; var path = guard.PathInside(relative + "/transaction.json");
            if (!File.Exists(path)) continue;
            try
            {
                var journal = SettingsJson.Decode<TransactionJournal>(files.Read(path));
                ValidateJournal(journal, id);
                if (journal.State == "Committed") ArchiveCommitted(relative, journal); else Rollback(relative, journal);
            }
            catch (Exception error) { throw new RecoveryRequiredException("未完了の保存を復旧できません。記録を保持して書込みを停止します。", error); }
        }
    }

    /// <summary>
    /// Every entry and asset is checked before anything is modified, so an unexpected state is
    /// detected before any file is touched.
    /// </summary>
    private void Rollback(string directory, TransactionJournal journal)
    {
        ValidateJournal(journal, journal.Id);
        foreach (var entry in journal.Entries)
        {
            if (entry.OldHash is not null) ReadVerified($"{directory}/old/{entry.Index}.bin", entry.OldHash);
            var current = CurrentHash(entry.Path);
            // A file matching neither its old nor its new hash was written by something outside
            // this transaction.
            if (current != entry.OldHash && current != entry.NewHash) throw new RecoveryRequiredException("復旧対象が保存前後のいずれとも一致しません。");
        }
        foreach (var asset in journal.Assets)
        {
            ValidateAsset(asset, beforeMove: false);
            bool sourceExists = Directory.Exists(guard.PathInside(asset.Source));
            bool destinationExists = Directory.Exists(guard.PathInside(asset.Destination));
            // Exactly one side must exist. If both or neither exist, the direction of the move
            // cannot be told.
            if (sourceExists == destinationExists) throw new RecoveryRequiredException("素材の復旧先が不明です。");
        }
        foreach (var entry in journal.Entries)
        {
            // Files already at their old state are skipped, which lets a partially completed
            // rollback run again safely.
            if (CurrentHash(entry.Path) == entry.OldHash) continue;
            if (entry.OldHash is null) files.DeleteFile(guard.PathInside(entry.Path));
            else files.WriteAtomic(guard.PathInside(entry.Path), ReadVerified($"{directory}/old/{entry.Index}.bin", entry.OldHash));
        }
        // Moves are undone in reverse order, and only those whose destination exists.
        foreach (var asset in journal.Assets.Reverse())
            if (Directory.Exists(guard.PathInside(asset.Destination))) files.MoveDirectory(guard.PathInside(asset.Destination), guard.PathInside(asset.Source));
        // Moving the work directory away keeps Recover from processing this journal again.
        files.MoveDirectory(guard.PathInside(directory), guard.PathInside($"backups/recovery/{journal.Id:N}"));
    }

    /// <summary>
    /// TrimBackups counts a generation only when it is Complete and has a journal directory, and
    /// this method sets up both.
    /// </summary>
    private void ArchiveCommitted(string directory, TransactionJournal journal)
    {
        var destination = $"backups/saves/{journal.Id:N}";
        files.WriteAtomic(guard.PathInside(destination + "/generation.json"), SettingsJson.Encode(new BackupGeneration("chat-with-characters-backup", journal.Id, "Complete", clock.UtcNow)));
        files.MoveDirectory(guard.PathInside(directory), guard.PathInside(destination + "/journal"));
        TrimBackups();
    }
    /// <summary>
    /// Generations that are unreadable, mismatched or incomplete are ignored, never deleted.
    /// </summary>
    private void TrimBackups()
    {
        var saves = guard.PathInside("backups/saves"); if (!Directory.Exists(saves)) return;
        var generations = new List<BackupGeneration>();
        foreach (var directory in Directory.EnumerateDirectories(saves))
        {
            if (!Guid.TryParseExact(Path.GetFileName(directory), "N", out var id)) continue;
            var path = guard.PathInside($"backups/saves/{id:N}/generation.json"); if (!File.Exists(path)) continue;
            BackupGeneration generation;
            try { generation = SettingsJson.Decode<BackupGeneration>(files.Read(path)); }
            catch (Exception error) when (error is JsonException or InvalidDataException) { continue; }
            if (generation.Format == "chat-with-characters-backup" && generation.Id == id && generation.State == "Complete" && Directory.Exists(guard.PathInside($"backups/saves/{id:N}/journal"))) generations.Add(generation);
        }
        // The newest ten are kept, ordered by Utc and then Id. With 12 Complete generations,
        // Skip(10) leaves the two oldest to be deleted.
        foreach (var old in generations.OrderByDescending(static generation => generation.Utc).ThenByDescending(static generation => generation.Id).Skip(10))
            guard.DeleteOwnedTree($"backups/saves/{old.Id:N}", "generation.json");
    }
    private byte[] ReadVerified(string relative, string hash) { var bytes = files.Read(guard.PathInside(relative)); if (FileHashes.Of(bytes) != hash) throw new RecoveryRequiredException("保存前後のスナップショットが破損しています。"); return bytes; }
    /// <summary>
    /// A missing file yields null, matching the null old or new hash of an absent or deleted file.
    /// </summary>
    private string? CurrentHash(string path) => File.Exists(guard.PathInside(path)) ? FileHashes.Of(files.Read(guard.PathInside(path))) : null;
    private void WriteJournal(string directory, TransactionJournal journal) => files.WriteAtomic(guard.PathInside(directory + "/transaction.json"), SettingsJson.Encode(journal));
    private static void ValidateDefinitionPath(string path)
    {
        // "modes/a.cwc-mode.json" passes, but "modes/x/a.cwc-mode.json" fails because the name
        // segment excludes slashes, backslashes and colons.
        if (path is not ("settings.json" or "theme-presets.json") && !Regex.IsMatch(path, @"^modes/[^/\\:]+\.cwc-mode\.json$")) throw new RecoveryRequiredException("保存計画の対象パスが不正です。");
    }
    private void ValidateAsset(AssetPlacement asset, bool beforeMove)
    {
        // Both paths must embed 32 lowercase hex digits.
        if (!Regex.IsMatch(asset.Source, @"^\.work/imports/[0-9a-f]{32}/payload$") || !Regex.IsMatch(asset.Destination, @"^media/imported/[0-9a-f]{32}$")) throw new RecoveryRequiredException("素材の保存計画が不正です。");
        var source = guard.PathInside(asset.Source); var destination = guard.PathInside(asset.Destination);
        // Before a move, the source must exist and the destination must not. During rollback
        // (beforeMove false), either state is allowed here.
        if (beforeMove && (!Directory.Exists(source) || Directory.Exists(destination))) throw new IOException("素材の展開先は新規である必要があります。");
        // The owner record is read from whichever directory currently holds the payload, since a
        // move carries it along.
        var ownerDirectory = Directory.Exists(source) ? asset.Source : asset.Destination;
        var ownerBytes = files.Read(guard.PathInside(ownerDirectory + "/.material-owner.json")); var owner = SettingsJson.Decode<WorkOwner>(ownerBytes);
        // The record's OperationId must form the source path and its ModeId the destination path.
        if (owner.Format != "chat-with-characters-material" || asset.Source != $".work/imports/{owner.OperationId:N}/payload" || asset.Destination != $"media/imported/{owner.ModeId:N}") throw new RecoveryRequiredException("素材の管理記録が一致しません。");
    }
    private static void ValidateJournal(TransactionJournal journal, Guid id)
    {
        // A journal read from disk gets the same count limits Commit enforces.
        if (journal.Format != "chat-with-characters-transaction" || journal.Id != id || journal.State is not ("Prepared" or "Committed") || journal.Entries is null || journal.Assets is null || journal.Entries.Count > 50 || journal.Assets.Count > 20) throw new RecoveryRequiredException("保存計画の形式が不正です。");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase); var indexes = new HashSet<int>();
        // Indexes must be unique and within range, so 3 entries use 0, 1 and 2 once each. Each
        // hash is either null or 64 lowercase hex digits.
        foreach (var entry in journal.Entries) { ValidateDefinitionPath(entry.Path); if (!paths.Add(entry.Path) || !indexes.Add(entry.Index) || entry.Index < 0 || entry.Index >= journal.Entries.Count || new[] { entry.OldHash, entry.NewHash }.Any(hash => hash is not null && !Regex.IsMatch(hash, @"^[0-9a-f]{64}$"))) throw new RecoveryRequiredException("保存計画が重複または破損しています。"); }
        if (journal.Assets.Select(static a => a.Source).Distinct(StringComparer.OrdinalIgnoreCase).Count() != journal.Assets.Count || journal.Assets.Select(static a => a.Destination).Distinct(StringComparer.OrdinalIgnoreCase).Count() != journal.Assets.Count) throw new RecoveryRequiredException("素材の保存計画が重複しています。");
    }
}

public sealed class UnsupportedSettingsException(string message) : Exception(message);
/// <summary>
/// Index names the staged snapshot files old/{Index}.bin and new/{Index}.bin.
/// </summary>
internal sealed record TransactionEntry(string Path, string? OldHash, string? NewHash, int Index);
internal sealed record TransactionJournal(string Format, Guid Id, string State, IReadOnlyList<TransactionEntry> Entries, IReadOnlyList<AssetPlacement> Assets);
/// <summary>
/// State is written as Pending or Complete by this class.
/// </summary>
internal sealed record BackupGeneration(string Format, Guid Id, string State, DateTimeOffset Utc);
