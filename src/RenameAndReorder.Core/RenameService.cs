/*
 * Renames a batch of files in place with a journal on disk, so an interrupted run can be finished
 * or reversed. Apply and Undo build a journal of each original path, target and content hash,
 * re-check the targets, and pass it to Execute. Execute moves every file to a unique temporary
 * name and then to its target. Each move saves the entry to a checkpoint before and after
 * File.Move, and Recover merges those checkpoints to learn where each file ended up. A finished
 * journal becomes the undo history, and an exclusive lock file keeps Apply, Undo and Recover from
 * running at once.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>The durable rename journal recording original and renamed paths.</summary>
public sealed class RenameJournal
{
    public int Version { get; set; } = 1;
    /// <summary>
    /// Becomes Completed once every move is done, or Recovering and then Restored during rollback.
    /// Recover and CanUndo look only for Completed.
    /// </summary>
    public string State { get; set; } = "InProgress";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// CanUndo refuses a journal made by Undo, so only the latest forward rename can be undone.
    /// </summary>
    public bool IsUndo { get; set; }
    public List<RenameEntry> Entries { get; set; } = [];
}

public sealed class RenameEntry
{
    /// <summary>
    /// Names the entry's checkpoint file. EntryPath accepts only this 32-hex-digit form, which
    /// keeps the path inside the moves folder.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Original { get; set; } = "";
    public string Target { get; set; } = "";
    /// <summary>
    /// Where the file is now. PendingDestination is set only between the two checkpoint writes of a
    /// move.
    /// </summary>
    public string Current { get; set; } = "";
    public string? PendingDestination { get; set; }
    /// <summary>
    /// Hex SHA-256 of the file's contents when the journal was built. Undo and rollback refuse to
    /// move a file whose hash no longer matches.
    /// </summary>
    public string Hash { get; set; } = "";
}

/// <summary>Performs guarded, journaled three-phase renames and durable undo.</summary>
public sealed class RenameService
{
    private readonly string root;
    public bool HasPending => File.Exists(PendingPath);
    public bool CanUndo => !HasPending && File.Exists(HistoryPath) && Load(HistoryPath).State == "Completed" && !Load(HistoryPath).IsUndo;

    public RenameService(string root)
    {
        this.root = root;
        _ = Directory.CreateDirectory(root);
    }

    private string PendingPath => Path.Combine(this.root, "pending.json");
    private string HistoryPath => Path.Combine(this.root, "last-rename.json");
    private string MoveDirectory => Path.Combine(this.root, "moves");

    public IReadOnlyList<string> Apply(RenamePlan plan, IProgress<string>? progress = null)
    {
        using FileStream operationLock = this.AcquireLock();
        if (!plan.CanApply) throw new InvalidOperationException("Resolve all preview errors before renaming.");
        if (this.HasPending) throw new InvalidOperationException("Recover the interrupted rename before starting another batch.");
        RenameJournal journal = new();
        List<RenameRow> changedRows = plan.Rows.Where(r => r.Changes).ToList();
        foreach (RenameRow row in changedRows)
        {
            progress?.Report($"Checking {journal.Entries.Count + 1} of {changedRows.Count}…");
            journal.Entries.Add(new RenameEntry { Original = row.Photo.Path, Current = row.Photo.Path, Target = row.TargetPath, Hash = Hash(row.Photo.Path) });
        }
        // Targets are checked against the disk again, since files may have changed after the
        // preview.
        ValidateTargets(journal.Entries);
        this.Execute(journal, progress);
        return journal.Entries.Select(e => e.Target).ToList();
    }

    public IReadOnlyList<string> Undo(IProgress<string>? progress = null)
    {
        using FileStream operationLock = this.AcquireLock();
        if (!this.CanUndo) throw new InvalidOperationException("There is no completed rename to undo.");
        RenameJournal prior = Load(HistoryPath);
        RenameJournal undo = new() { IsUndo = true };
        foreach (RenameEntry entry in prior.Entries)
        {
            progress?.Report($"Verifying {undo.Entries.Count + 1} of {prior.Entries.Count}…");
            if (Hash(entry.Target) != entry.Hash)
                throw new IOException("This file changed after renaming: " + entry.Target + ". Undo stopped to protect it.");
            // The undo journal swaps original and target and carries the hash forward.
            undo.Entries.Add(new RenameEntry { Original = entry.Target, Target = entry.Original, Current = entry.Target, Hash = entry.Hash });
        }
        ValidateTargets(undo.Entries);
        this.Execute(undo, progress);
        return undo.Entries.Select(e => e.Target).ToList();
    }

    public IReadOnlyList<string> Recover(IProgress<string>? progress = null)
    {
        using FileStream operationLock = this.AcquireLock();
        if (!this.HasPending) return [];
        RenameJournal journal = Load(PendingPath);
        // Moves update only the checkpoints, so any checkpoint present replaces the entry loaded
        // from pending.json.
        for (int i = 0; i < journal.Entries.Count; i++)
        {
            string path = EntryPath(journal.Entries[i]);
            if (File.Exists(path)) journal.Entries[i] = JsonSerializer.Deserialize<RenameEntry>(File.ReadAllText(path)) ?? throw new IOException("A move checkpoint could not be read.");
        }
        this.ResolvePending(journal);
        // A Completed journal had all its moves finish and only needs recording as history.
        // Anything else is put back under its original names.
        if (journal.State == "Completed")
        {
            Save(HistoryPath, journal);
            FinishJournal(journal);
            return journal.Entries.Select(e => e.Target).ToList();
        }
        this.RollBack(journal, progress);
        FinishJournal(journal);
        return journal.Entries.Select(e => e.Original).ToList();
    }

    private void Execute(RenameJournal journal, IProgress<string>? progress)
    {
        // The journal reaches disk before any file moves, so a crash always leaves something to
        // recover.
        Save(PendingPath, journal);
        try
        {
            int step = 0;
            foreach (RenameEntry entry in journal.Entries)
            {
                progress?.Report($"Preparing {++step} of {journal.Entries.Count}…");
                // Moving every file to a temporary name first frees any target that is another
                // batch file's original name, so swaps such as a↔b succeed in the second pass.
                this.Move(journal, entry, TemporaryPath(entry.Current));
            }

            step = 0;
            foreach (RenameEntry entry in journal.Entries)
            {
                progress?.Report($"Renaming {++step} of {journal.Entries.Count}…");
                this.Move(journal, entry, entry.Target);
            }

            // Completed is written to pending.json before the history, so after a crash between
            // the two writes, Recover can finish the bookkeeping.
            journal.State = "Completed";
            Save(PendingPath, journal);
        }
        catch (Exception exception)
        {
            try
            {
                // On failure the files are rolled back at once. If that also fails, the pending
                // journal and checkpoints stay on disk for Recover.
                this.ResolvePending(journal);
                this.RollBack(journal, progress);
                FinishJournal(journal);
            }
            catch (Exception rollbackException)
            {
                throw new IOException($"Rename stopped: {exception.Message}\nRecovery is needed: {rollbackException.Message}\nThe recovery journal is saved at {PendingPath}. Reopen the app and choose Recover.", exception);
            }
            throw new IOException("Rename stopped and the original names were restored: " + exception.Message, exception);
        }

        Save(HistoryPath, journal);
        FinishJournal(journal);
    }

    private void RollBack(RenameJournal journal, IProgress<string>? progress)
    {
        journal.State = "Recovering";
        // Every file's hash and every original name are checked before anything moves, so a
        // refused rollback leaves files where they are.
        foreach (RenameEntry entry in journal.Entries)
            if (Hash(entry.Current) != entry.Hash)
                throw new IOException("Cannot recover a file whose contents changed: " + entry.Current);

        HashSet<string> cohortPaths = journal.Entries.Select(e => e.Current).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // An original name held by another batch file is allowed, since that file moves to a
        // temporary name first.
        foreach (RenameEntry entry in journal.Entries)
            if ((File.Exists(entry.Original) || Directory.Exists(entry.Original)) && !cohortPaths.Contains(entry.Original))
                throw new IOException("The original name is now occupied: " + entry.Original);

        foreach (RenameEntry entry in journal.Entries)
        {
            progress?.Report("Restoring original names…");
            this.Move(journal, entry, TemporaryPath(entry.Current));
        }
        foreach (RenameEntry entry in journal.Entries)
            this.Move(journal, entry, entry.Original);

        journal.State = "Restored";
        Save(PendingPath, journal);
    }

    /// <summary>
    /// The first checkpoint records the intended destination and the second the new location.
    /// ResolvePending uses the first to judge whether an interrupted move took effect.
    /// </summary>
    private void Move(RenameJournal journal, RenameEntry entry, string destination)
    {
        entry.PendingDestination = destination;
        this.SaveEntry(entry);
        File.Move(entry.Current, destination);
        entry.Current = destination;
        entry.PendingDestination = null;
        this.SaveEntry(entry);
    }

    private void ResolvePending(RenameJournal journal)
    {
        // If the current path still exists, the move is treated as not done. If only the
        // destination exists, it is treated as done. If neither exists, recovery stops.
        foreach (RenameEntry entry in journal.Entries.Where(e => e.PendingDestination is not null))
        {
            bool currentExists = File.Exists(entry.Current);
            bool destinationExists = File.Exists(entry.PendingDestination!);
            if (!currentExists && destinationExists) entry.Current = entry.PendingDestination!;
            else if (!currentExists) throw new IOException("Cannot locate " + entry.Original + ".");
            entry.PendingDestination = null;
        }
        Save(PendingPath, journal);
    }

    /// <summary>
    /// Targets must be unique ignoring case, valid Windows names, in the same folder as their
    /// originals, and free on disk unless held by a file of the same batch.
    /// </summary>
    private static void ValidateTargets(IEnumerable<RenameEntry> entries)
    {
        List<RenameEntry> list = entries.ToList();
        HashSet<string> cohort = list.Select(e => e.Original).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (list.Select(e => e.Target).Distinct(StringComparer.OrdinalIgnoreCase).Count() != list.Count)
            throw new IOException("Two files have the same destination.");
        foreach (RenameEntry entry in list)
        {
            string? problem = RenamePlanner.ValidateName(Path.GetFileName(entry.Target));
            if (problem is not null) throw new IOException(problem);
            if (!string.Equals(Path.GetDirectoryName(entry.Original), Path.GetDirectoryName(entry.Target), StringComparison.OrdinalIgnoreCase))
                throw new IOException("Renames must stay in the same folder.");
            if ((File.Exists(entry.Target) || Directory.Exists(entry.Target)) && !cohort.Contains(entry.Target))
                throw new IOException("The destination already exists: " + entry.Target);
        }
    }

    private FileStream AcquireLock()
    {
        return new FileStream(Path.Combine(this.root, "operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private string EntryPath(RenameEntry entry)
    {
        if (!Guid.TryParseExact(entry.Id, "N", out _)) throw new IOException("Invalid checkpoint identifier.");
        return Path.Combine(this.MoveDirectory, entry.Id + ".json");
    }

    private void SaveEntry(RenameEntry entry)
    {
        Directory.CreateDirectory(this.MoveDirectory);
        Save(this.EntryPath(entry), entry);
    }

    private void FinishJournal(RenameJournal journal)
    {
        // Deletes each entry's checkpoint and any half-written copy, and removes pending.json
        // last.
        foreach (string path in journal.Entries.Select(this.EntryPath))
        {
            if (File.Exists(path)) File.Delete(path);
            if (File.Exists(path + ".writing")) File.Delete(path + ".writing");
        }
        File.Delete(this.PendingPath);
    }

    /// <summary>
    /// A unique name in the source's own folder keeps every move a rename within one directory.
    /// </summary>
    private static string TemporaryPath(string source) =>
        Path.Combine(Path.GetDirectoryName(source)!, $".rename-reorder-{Guid.NewGuid():N}.tmp");

    private static string Hash(string path)
    {
        using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    private static RenameJournal Load(string path) =>
        JsonSerializer.Deserialize<RenameJournal>(File.ReadAllText(path)) ?? throw new IOException("The rename journal could not be read.");

    /// <summary>
    /// Writes to a .writing file, flushes it to disk, then replaces the target, so a crash
    /// mid-write leaves the previous version rather than a truncated file.
    /// </summary>
    private static void Save<T>(string path, T journal)
    {
        string temporary = path + ".writing";
        using (FileStream stream = new(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            JsonSerializer.Serialize(stream, journal, new JsonSerializerOptions { WriteIndented = true });
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
