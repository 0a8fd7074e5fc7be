/*
 * Stages metadata edits to images as a journaled batch and applies or undoes them with hash checks
 * at every step. PrepareAsync copies each image into a hidden staging folder beside it, writes the
 * edits into the copy through the tool, and keeps only files whose read-back values differ.
 * ApplyAsync, holding a lock file in the data root, re-verifies hashes and swaps each staged copy
 * in with File.Replace, keeping the original as a backup; on failure RollBackAsync restores from
 * those backups. The batch journal and per-entry checkpoint files under metadata-history are
 * rewritten at each step, so Load and RecoverAsync can resume after a crash. PrepareRestoreAsync
 * builds a reverse batch from a completed batch's backups, which then goes through ApplyAsync like
 * any other.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenameAndReorder.Core;

public sealed class MetadataTransactions
{
    /// <summary>
    /// Data root holding the metadata-history folder and the operation.lock file.
    /// </summary>
    private readonly string root;
    private readonly ExifToolClient tool;

    public MetadataTransactions(string dataRoot, ExifToolClient tool)
    {
        root = dataRoot;
        this.tool = tool;
    }

    private string HistoryRoot => Path.Combine(root, "metadata-history");
    /// <summary>
    /// Validating first keeps every journal path exactly one folder below HistoryRoot.
    /// </summary>
    private string BatchDirectory(string id)
    {
        ValidateId(id);
        return Path.Combine(HistoryRoot, id);
    }
    private string JournalPath(string id) => Path.Combine(BatchDirectory(id), "batch.json");

    private static void ValidateId(string id)
    {
        // Only 32 hex digits without hyphens ("N" format) pass; anything else, including
        // separators or "..", is rejected.
        if (!Guid.TryParseExact(id, "N", out _))
        {
            throw new IOException("Invalid batch identifier.");
        }
    }

    /// <summary>
    /// Reads only each aggregate batch.json, not the per-entry checkpoints; journals that fail to
    /// parse are skipped, other read errors propagate, and the result is ordered newest first.
    /// </summary>
    public IReadOnlyList<MetadataBatch> History()
    {
        if (!Directory.Exists(HistoryRoot)) return [];
        List<MetadataBatch> batches = [];
        foreach (string path in Directory.GetFiles(HistoryRoot, "batch.json", SearchOption.AllDirectories))
        {
            try
            {
                MetadataBatch? batch = JsonSerializer.Deserialize<MetadataBatch>(File.ReadAllText(path));
                if (batch is not null) batches.Add(batch);
            }
            catch (JsonException) { }
        }
        return [.. batches.OrderByDescending(b => b.Created)];
    }

    /// <summary>
    /// Re-reads every journal on each access; true if any batch was left mid-apply or mid-recovery.
    /// </summary>
    public bool NeedsRecovery => History().Any(b => b.State is "Applying" or "Recovering" or "Needs recovery");

    public async Task<MetadataBatch> PrepareAsync(
        IReadOnlyList<FileEditPlan> plans, string title,
        IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        if (plans.Count == 0) throw new ArgumentException("Select at least one image to edit.");
        // Paths are compared case-insensitively, so "A.jpg" and "a.jpg" count as one file that
        // would otherwise get two staged copies and two backups.
        if (plans.Select(p => p.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != plans.Count)
        {
            throw new ArgumentException("A file appears more than once in this edit.");
        }
        // All edits are validated before anything is written, so invalid input leaves no batch on
        // disk.
        foreach (MetadataEdit edit in plans.SelectMany(p => p.Edits)) edit.Validate();

        MetadataBatch batch = new() { Title = title };
        // The journal exists before any copy is made, so a crash during preparation leaves a batch
        // folder whose checkpoints Load can read back.
        SaveBatch(batch);
        try
        {
            int prepared = 0;
            foreach (FileEditPlan plan in plans)
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report($"Preparing original copies · {++prepared:N0} / {plans.Count:N0}");
                FileInfo source = new(plan.Path);
                if (!source.Exists) throw new FileNotFoundException("A selected image is missing.", plan.Path);
                // Reparse points such as symbolic links are refused, so the later replace acts on
                // the file itself.
                if ((source.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    throw new IOException("Edit the actual file rather than a symbolic link: " + plan.Path);
                }
                MetadataBatchEntry entry = new()
                {
                    Path = source.FullName, LastWriteUtc = source.LastWriteTimeUtc,
                    CreationUtc = source.CreationTimeUtc
                };
                // Staging and backup folders sit inside the image's own folder, which keeps the
                // later File.Replace on the same volume.
                string hidden = Path.Combine(source.DirectoryName!, ".ExifExpert");
                Directory.CreateDirectory(hidden);
                File.SetAttributes(hidden, File.GetAttributes(hidden) | FileAttributes.Hidden);
                string staging = Path.Combine(hidden, "staging", batch.Id);
                Directory.CreateDirectory(staging);
                string backupFolder = Path.Combine(hidden, "backups", batch.Id);
                // Names come from the entry id plus the original extension, so two images with the
                // same name in different folders never share a staged or backup name.
                entry.Staged = Path.Combine(staging, entry.Id + source.Extension);
                entry.Backup = Path.Combine(backupFolder, entry.Id + source.Extension);
                batch.Entries.Add(entry);
                // Checkpointed before copying, so a crash still leaves a record of where the
                // staged copy went.
                SaveCheckpoint(batch, entry);
                await CopyAsync(entry.Path, entry.Staged, cancellation);
                entry.OriginalHash = await HashAsync(entry.Staged, cancellation);
                // Hashing the source again after copying catches a write during the copy; a
                // mismatch means the staged copy is not a faithful original.
                if ((await HashAsync(entry.Path, cancellation)) != entry.OriginalHash)
                {
                    throw new IOException("A file changed while being copied: " + entry.Path);
                }
                SaveCheckpoint(batch, entry);
            }
            SaveBatch(batch);

            // before, plans and batch.Entries are indexed by the same position, which lines up
            // because entries were added in plan order and none has been removed yet.
            List<PhotoAsset> before = await tool.ReadAsync(batch.Entries.Select(e => e.Staged), cancellation);
            // Edits that expand to nothing are dropped; if every plan drops out, no write happens
            // and every entry later compares unchanged.
            var actions = batch.Entries.Select((entry, index) => (entry.Staged,
                ExpandEdits(before[index], plans[index].Edits))).Where(item => item.Item2.Count > 0).ToArray();
            progress?.Report("Writing preview copies · original images are untouched");
            if (actions.Length > 0)
            {
                batch.Warnings = await tool.WriteAsync(actions,
                    Path.Combine(BatchDirectory(batch.Id), "values"), cancellation);
            }
            List<PhotoAsset> after = await tool.ReadAsync(batch.Entries.Select(e => e.Staged), cancellation);
            // Walking backwards lets RemoveAt(i) leave the positions still to visit, and thus
            // before[i] and after[i], aligned with the entries.
            for (int i = batch.Entries.Count - 1; i >= 0; i--)
            {
                cancellation.ThrowIfCancellationRequested();
                MetadataBatchEntry entry = batch.Entries[i];
                List<MetadataChange> changes = Compare(before[i], after[i], entry.Path);
                if (changes.Count == 0)
                {
                    batch.UnchangedEntries.Add(entry);
                    // The unchanged staged copy is deleted and the entry moves to
                    // UnchangedEntries; its checkpoint file stays in the batch folder.
                    File.Delete(entry.Staged);
                    batch.Entries.RemoveAt(i);
                    batch.Unchanged++;
                    continue;
                }
                batch.Changes.AddRange(changes);
                // EditedHash fixes the staged content that ApplyAsync will later insist on
                // finding.
                entry.EditedHash = await HashAsync(entry.Staged, cancellation);
                SaveCheckpoint(batch, entry);
            }
            // Sorted by path, then key, so the preview lists changes grouped per file.
            batch.Changes = [.. batch.Changes.OrderBy(c => c.Path).ThenBy(c => c.Key)];
            batch.State = "Preview ready";
            SaveBatch(batch);
            return batch;
        }
        catch
        {
            // Any failure, cancellation included, deletes the staged copies and marks the batch
            // Discarded before rethrowing.
            Discard(batch);
            throw;
        }
    }

    public async Task ApplyAsync(MetadataBatch batch, IProgress<string>? progress = null)
    {
        // The lock file is opened with FileShare.None, so a second apply or recovery cannot open
        // it until this one ends and disposes it.
        await using FileStream guard = AcquireLock();
        if (new RenameService(root).HasPending)
        {
            throw new IOException("Recover the interrupted rename before applying metadata edits.");
        }
        if (NeedsRecovery) throw new IOException("Recover the interrupted metadata edit before applying another batch.");
        // Only a prepared preview with at least one changed file can be applied.
        if (batch.State != "Preview ready" || batch.Entries.Count == 0)
        {
            throw new InvalidOperationException("Prepare and review a nonempty preview first.");
        }
        progress?.Report("Verifying originals and preview copies…");
        foreach (MetadataBatchEntry entry in batch.Entries)
        {
            // This pass changes nothing, so any mismatch throws while the batch is still "Preview
            // ready" and all files are untouched.
            if (await HashAsync(entry.Path) != entry.OriginalHash)
            {
                throw new IOException("This file changed since the preview. Build a fresh preview: " + entry.Path);
            }
            if (await HashAsync(entry.Staged) != entry.EditedHash)
            {
                throw new IOException("A preview copy changed. Build a fresh preview.");
            }
            // File.Replace needs the backup path to be free; an existing file there would
            // otherwise be overwritten or cause a failure halfway through.
            if (File.Exists(entry.Backup)) throw new IOException("The backup path is already occupied.");
        }
        // Saving "Applying" before the first replace makes NeedsRecovery true if the process dies
        // from here on.
        batch.State = "Applying";
        SaveBatch(batch);
        try
        {
            int applied = 0;
            foreach (MetadataBatchEntry entry in batch.Entries)
            {
                progress?.Report($"Applying verified edits · {++applied:N0} / {batch.Count:N0}");
                // Checked again just before each replace, so a file edited after the verification
                // pass is not overwritten.
                if (await HashAsync(entry.Path) != entry.OriginalHash)
                {
                    throw new IOException("A file changed during this operation: " + entry.Path);
                }
                Directory.CreateDirectory(Path.GetDirectoryName(entry.Backup)!);
                // "Replacing" is checkpointed first, so after a crash during the swap, rollback
                // decides by hash which content the file now holds.
                entry.State = "Replacing";
                SaveCheckpoint(batch, entry);
                // Moves the staged copy onto the original path and the original to the backup
                // path; the staged file is gone afterwards.
                File.Replace(entry.Staged, entry.Path, entry.Backup);
                entry.State = "Applied";
                SaveCheckpoint(batch, entry);
                // Restores the timestamps recorded at preparation so the swap does not show as a
                // new modification or creation.
                File.SetLastWriteTimeUtc(entry.Path, entry.LastWriteUtc);
                File.SetCreationTimeUtc(entry.Path, entry.CreationUtc);
            }
            batch.State = "Completed";
            SaveBatch(batch);
            // Marking the source batch "Restored" stops it being restored twice, since
            // PrepareRestoreAsync accepts only "Completed".
            if (batch.RestoresBatch is { } previousId)
            {
                MetadataBatch previous = Load(previousId);
                previous.State = "Restored";
                SaveBatch(previous);
            }
        }
        catch (Exception failure)
        {
            // If rollback succeeds, the caller is told the originals are back; if rollback fails,
            // the batch is journaled as "Needs recovery" and both messages are reported.
            try
            {
                await RollBackAsync(batch, progress);
            }
            catch (Exception recovery)
            {
                batch.State = "Needs recovery";
                SaveBatch(batch);
                throw new IOException($"The edit stopped: {failure.Message}\nAutomatic recovery could not finish: {recovery.Message}\nUse History → Recover. Original backups are retained.", failure);
            }
            throw new IOException("The edit stopped and original files were restored. " + failure.Message, failure);
        }
    }

    public async Task<MetadataBatch> PrepareRestoreAsync(
        string id, IProgress<string>? progress = null, CancellationToken cancellation = default)
    {
        MetadataBatch previous = Load(id);
        if (previous.State != "Completed") throw new InvalidOperationException("Only a completed batch can be restored.");
        MetadataBatch batch = new() { Title = "Restore · " + previous.Title, RestoresBatch = id };
        SaveBatch(batch);
        try
        {
            foreach (MetadataBatchEntry old in previous.Entries)
            {
                cancellation.ThrowIfCancellationRequested();
                progress?.Report($"Checking restore · {batch.Entries.Count + 1} / {previous.Count}");
                // The file must still hold exactly the content this batch wrote; any later change
                // stops the restore.
                if (await HashAsync(old.Path, cancellation) != old.EditedHash)
                {
                    throw new IOException("This file was edited or replaced after the batch. Restore stopped to protect it: " + old.Path);
                }
                if (await HashAsync(old.Backup, cancellation) != old.OriginalHash)
                {
                    throw new IOException("An original backup is missing or has changed: " + old.Backup);
                }
                string hidden = Path.Combine(Path.GetDirectoryName(old.Path)!, ".ExifExpert");
                // Hashes are swapped, so the restore treats the edited content as its original:
                // with original A and edited B, the entry gets OriginalHash B and EditedHash A,
                // and ApplyAsync and RollBackAsync work on it unchanged.
                MetadataBatchEntry entry = new()
                {
                    Path = old.Path, OriginalHash = old.EditedHash, EditedHash = old.OriginalHash,
                    LastWriteUtc = old.LastWriteUtc, CreationUtc = old.CreationUtc
                };
                entry.Staged = Path.Combine(hidden, "staging", batch.Id, entry.Id + Path.GetExtension(old.Path));
                entry.Backup = Path.Combine(hidden, "backups", batch.Id, entry.Id + Path.GetExtension(old.Path));
                Directory.CreateDirectory(Path.GetDirectoryName(entry.Staged)!);
                batch.Entries.Add(entry);
                SaveCheckpoint(batch, entry);
                // The staged copy is the backup, whose hash was just checked to equal this entry's
                // EditedHash.
                await CopyAsync(old.Backup, entry.Staged, cancellation);
            }
            // Each change is reversed by swapping its before and after values.
            batch.Changes = [.. previous.Changes.Select(c => new MetadataChange(c.Path, c.Key, c.After, c.Before))];
            batch.State = "Preview ready";
            SaveBatch(batch);
            return batch;
        }
        catch
        {
            Discard(batch);
            throw;
        }
    }

    public async Task RecoverAsync(string id, IProgress<string>? progress = null)
    {
        await using FileStream guard = AcquireLock();
        MetadataBatch batch = Load(id);
        // Only batches left in an interrupted state are rolled back; any other state throws.
        if (batch.State is not ("Applying" or "Recovering" or "Needs recovery"))
        {
            throw new InvalidOperationException("This batch does not need recovery.");
        }
        await RollBackAsync(batch, progress);
    }

    private async Task RollBackAsync(MetadataBatch batch, IProgress<string>? progress)
    {
        batch.State = "Recovering";
        SaveBatch(batch);
        // This first pass verifies without touching files: an entry whose file already holds the
        // original is marked Restored, and any other must hold the edited content with an intact
        // backup, or the rollback throws before restoring anything. Entries never reached by
        // ApplyAsync are skipped.
        foreach (MetadataBatchEntry entry in batch.Entries.Where(e => e.State is "Replacing" or "Applied"))
        {
            string current = await HashAsync(entry.Path);
            if (current == entry.OriginalHash)
            {
                entry.State = "Restored";
                SaveCheckpoint(batch, entry);
                continue;
            }
            if (current != entry.EditedHash) throw new IOException("A file changed outside Photo Time Fixer: " + entry.Path);
            if (await HashAsync(entry.Backup) != entry.OriginalHash)
            {
                throw new IOException("An original backup could not be verified: " + entry.Backup);
            }
        }
        foreach (MetadataBatchEntry entry in batch.Entries.Where(e => e.State is "Replacing" or "Applied"))
        {
            progress?.Report("Restoring original photo contents…");
            // CopyAsync uses CreateNew, so a leftover restore file from an earlier attempt is
            // deleted first.
            string restore = entry.Staged + ".restore";
            if (File.Exists(restore)) File.Delete(restore);
            await CopyAsync(entry.Backup, restore, CancellationToken.None);
            if (await HashAsync(entry.Path) != entry.EditedHash)
            {
                throw new IOException("A file changed during recovery: " + entry.Path);
            }
            // The restore copy replaces the edited file without keeping a backup of it; the
            // original backup stays where it is.
            File.Replace(restore, entry.Path, null);
            File.SetLastWriteTimeUtc(entry.Path, entry.LastWriteUtc);
            File.SetCreationTimeUtc(entry.Path, entry.CreationUtc);
            entry.State = "Restored";
            SaveCheckpoint(batch, entry);
        }
        batch.State = "Rolled back";
        SaveBatch(batch);
        // Staged copies of entries that were never swapped in are deleted; backups are kept.
        foreach (MetadataBatchEntry entry in batch.Entries)
        {
            if (File.Exists(entry.Staged)) File.Delete(entry.Staged);
        }
    }

    public void Discard(MetadataBatch batch)
    {
        // Batches in other states are left as they are, so an applied or interrupted batch never
        // loses its files here.
        if (batch.State is not ("Preparing" or "Preview ready")) return;
        foreach (MetadataBatchEntry entry in batch.Entries)
        {
            if (File.Exists(entry.Staged)) File.Delete(entry.Staged);
        }
        batch.State = "Discarded";
        SaveBatch(batch);
    }

    public MetadataBatch Load(string id)
    {
        MetadataBatch batch = JsonSerializer.Deserialize<MetadataBatch>(File.ReadAllText(JournalPath(id)))
                              ?? throw new IOException("Batch journal is unreadable.");
        if (batch.State == "Preparing")
        {
            // A prepared batch can crash before the aggregate journal is rewritten. Reload its
            // durable per-file checkpoints without overwriting their hashes or states.
            batch.Entries = Directory.GetFiles(BatchDirectory(id), "*.json")
                .Where(path => Guid.TryParseExact(Path.GetFileNameWithoutExtension(path), "N", out _))
                .Select(path => JsonSerializer.Deserialize<MetadataBatchEntry>(File.ReadAllText(path))!)
                .ToList();
        }
        // Checkpoints win over the aggregate journal, which is saved less often and can lag the
        // per-file state; entry ids are validated because they become file names.
        for (int i = 0; i < batch.Entries.Count; i++)
        {
            ValidateId(batch.Entries[i].Id);
            string checkpoint = Path.Combine(BatchDirectory(id), batch.Entries[i].Id + ".json");
            if (File.Exists(checkpoint)) batch.Entries[i] = JsonSerializer.Deserialize<MetadataBatchEntry>(File.ReadAllText(checkpoint))!;
        }
        return batch;
    }

    private void SaveBatch(MetadataBatch batch) => Save(JournalPath(batch.Id), batch);
    private void SaveCheckpoint(MetadataBatch batch, MetadataBatchEntry entry)
        => Save(Path.Combine(BatchDirectory(batch.Id), entry.Id + ".json"), entry);

    /// <summary>
    /// Writes to a ".writing" file, forces it to disk, then moves it over the target, so a crash
    /// mid-write leaves the previous journal rather than a truncated one.
    /// </summary>
    private static void Save<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (FileStream stream = new(path + ".writing", FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, value, new JsonSerializerOptions { WriteIndented = true });
            stream.Flush(flushToDisk: true);
        }
        File.Move(path + ".writing", path, overwrite: true);
    }

    private FileStream AcquireLock()
    {
        Directory.CreateDirectory(root);
        return new FileStream(Path.Combine(root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    /// <summary>
    /// Returns uppercase hex SHA-256; hashes are compared as plain strings, so every stored hash
    /// must come from this method. A missing file throws.
    /// </summary>
    public static async Task<string> HashAsync(string path, CancellationToken cancellation = default)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellation));
    }

    private static async Task CopyAsync(string from, string to, CancellationToken cancellation)
    {
        await using FileStream source = new(from, FileMode.Open, FileAccess.Read, FileShare.Read, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        // CreateNew makes the copy fail rather than overwrite an existing file, and Flush(true)
        // forces the data to disk before it is hashed or swapped in.
        await using FileStream destination = new(to, FileMode.CreateNew, FileAccess.Write, FileShare.None, 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        await source.CopyToAsync(destination, cancellation);
        await destination.FlushAsync(cancellation);
        destination.Flush(true);
    }

    public static List<MetadataChange> Compare(PhotoAsset before, PhotoAsset after, string path)
    {
        // Keys in these groups are left out, so, for example, a changed File: size alone does not
        // count as a metadata change.
        bool Stored(string key) => !new[] { "System:", "File:", "ExifTool:", "Composite:", "Display:" }
            .Any(key.StartsWith);
        // A key present on only one side counts as a change, as does one whose values SameValue
        // reports as different.
        return before.Values.Keys.Concat(after.Values.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(Stored)
            .Where(key => !before.Values.TryGetValue(key, out var oldValue)
                          || !after.Values.TryGetValue(key, out var newValue)
                          || !MetadataReports.SameValue(oldValue, newValue))
            .Select(key =>
            {
                string old = before.Get(key), now = after.Get(key);
                // When the formatted values read the same, the raw JSON is shown instead so the
                // difference is visible; a side without the key shows "(missing)".
                if (old == now)
                {
                    old = before.Values.TryGetValue(key, out var rawBefore) ? rawBefore.GetRawText() : "(missing)";
                    now = after.Values.TryGetValue(key, out var rawAfter) ? rawAfter.GetRawText() : "(missing)";
                }
                return new MetadataChange(path, key, old, now);
            })
            .ToList();
    }

    private static IReadOnlyList<MetadataEdit> ExpandEdits(PhotoAsset photo, IReadOnlyList<MetadataEdit> edits)
    {
        List<MetadataEdit> expanded = [];
        foreach (MetadataEdit edit in edits)
        {
            // List edits become one Set of the whole resulting list, or a Remove when it ends up
            // empty: current [a, b] plus append [b, c] gives Set [a, b, c]; removing [a, b] from
            // [a, b] gives Remove. An unchanged list adds nothing.
            if (edit.Mode is EditMode.AppendList or EditMode.RemoveListItems)
            {
                List<string> current = [.. MetadataBatchRecipes.ReadList(photo, edit.Key)];
                IReadOnlyList<string> requested = edit.GetListValues();
                string[] next = edit.Mode == EditMode.AppendList
                    ? [.. current.Concat(requested).Distinct(StringComparer.Ordinal)]
                    : [.. current.Where(value => !requested.Contains(value, StringComparer.Ordinal))];
                if (!current.SequenceEqual(next, StringComparer.Ordinal))
                {
                    expanded.Add(next.Length == 0 ? new(edit.Key, EditMode.Remove, "") : new(edit.Key, EditMode.Set, "") { ListValues = next });
                }
                continue;
            }
            // A shift on a Composite key becomes a Set of an absolute time; Value is decimal
            // seconds in invariant culture, so "1.5" adds 15,000,000 ticks and "-3600" moves one
            // hour back. A photo without that time gets no edit.
            if (edit.Mode == EditMode.ShiftTime && edit.Key.StartsWith("Composite:", StringComparison.Ordinal))
            {
                PhotoTime? current = CameraSyncPlanner.GetTime(photo, edit.Key);
                if (current is null) continue;
                long ticks = decimal.ToInt64(decimal.Round(
                    decimal.Parse(edit.Value, System.Globalization.CultureInfo.InvariantCulture) * TimeSpan.TicksPerSecond));
                expanded.Add(new(edit.Key, EditMode.Set, CameraSyncPlanner.ExifDate(current with { Local = current.Local.AddTicks(ticks) })));
            }
            else expanded.Add(edit);
        }
        return expanded;
    }
}
