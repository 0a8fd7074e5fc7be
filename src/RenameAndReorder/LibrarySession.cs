/*
 * Keeps the workspace's in-memory photo list and reads photo metadata through an ExifTool client
 * in batches of 64. Changed is raised when the list changes, and StateChanged when the busy flag
 * or status text changes. AddPathsAsync runs one import at a time through a one-slot semaphore.
 * ReloadAsync reads the current or given paths again and copies manual camera grouping onto the
 * newly loaded objects.
 */
using System.IO;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class LibrarySession {
    public List<PhotoAsset> Assets { get; } = new();
    public string Status { get; private set; } = "Your photo workspace · optional AI compares reduced image previews.";
    public event EventHandler? Changed, StateChanged;
    public ExifToolClient Tool { get; }
    public MetadataTransactions Transactions { get; }
    public bool IsBusy { get; private set; }
    private readonly SemaphoreSlim gate = new(1, 1);

    public LibrarySession() {
        // The constructor first tries Tools\exiftool.exe beside the app, then walks up parent
        // folders looking for vendor\exiftool\bin\exiftool.exe. If neither exists, the first path
        // is used anyway.
        var bundled = Path.Combine(AppContext.BaseDirectory, "Tools", "exiftool.exe");
        if (!File.Exists(bundled)) {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "vendor", "exiftool", "bin", "exiftool.exe"))) directory = directory.Parent;
            if (directory is not null) bundled = Path.Combine(directory.FullName, "vendor", "exiftool", "bin", "exiftool.exe");
        }
        Tool = new ExifToolClient(bundled);
        // The transaction store shares the same client instance as the session.
        Transactions = new MetadataTransactions(App.DataDirectory, Tool);
    }

    public void SetBusy(bool value, string? message = null) {
        IsBusy = value;
        if (message is not null) Status = message;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Report(string value) {
        Status = value;
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public async Task AddPathsAsync(IEnumerable<string> paths, bool replace = false) {
        var input = paths.ToArray();
        await gate.WaitAsync();
        try {
            while (IsBusy) await Task.Delay(120);
            SetBusy(true, "Reading photos and camera metadata…");
            // Folders are expanded recursively and plain paths pass through. The results are
            // filtered, made absolute and deduplicated without regard to case, so C:\A.jpg and
            // c:\a.JPG count once.
            var candidates = await Task.Run(() => input.SelectMany(p => Directory.Exists(p) ? PhotoImportPaths.EnumerateFolder(p, true) : new[] { p })
                .Where(PhotoImportPaths.IsOriginalPhotoPath)
                .Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).ToList());
            var existing = Assets.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // When replacing, photos already loaded are read again instead of being skipped.
            if (!replace) candidates.RemoveAll(existing.Contains);
            var loaded = new List<PhotoAsset>();
            foreach (var batch in candidates.Chunk(64)) {
                Report($"Reading photos · {loaded.Count:N0} / {candidates.Count:N0}");
                loaded.AddRange(await Tool.ReadAsync(batch));
            }
            // The list is cleared only after every batch has been read, so a failed read leaves
            // the previous list untouched.
            if (replace) Assets.Clear();
            Assets.AddRange(loaded);
            Report($"{Assets.Count:N0} photos in your workspace. Originals stay in their folders.");
            Changed?.Invoke(this, EventArgs.Empty);
        } catch (Exception exception) {
            Report("Import stopped: " + exception.Message);
            System.Windows.MessageBox.Show(exception.Message, "Photo Time Fixer", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
        } finally { SetBusy(false); gate.Release(); }
    }

    public async Task ReloadAsync(IEnumerable<string>? replacementPaths = null, IReadOnlyDictionary<string, string>? renamedGroups = null) {
        // Manual camera IDs are captured by path before the reload. renamedGroups entries
        // overwrite or add keys in that map.
        var grouping = Assets.Where(p => p.ManualCameraId is not null).ToDictionary(p => p.Path, p => p.ManualCameraId!, StringComparer.OrdinalIgnoreCase);
        if (renamedGroups is not null) foreach (var item in renamedGroups) grouping[item.Key] = item.Value;
        var paths = (replacementPaths ?? Assets.Select(p => p.Path)).Where(PhotoImportPaths.IsOriginalPhotoPath).Where(File.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var loaded = new List<PhotoAsset>();
        foreach (var batch in paths.Chunk(64)) loaded.AddRange(await Tool.ReadAsync(batch));
        // Photos with no entry in the map get null, which drops any grouping they had.
        foreach (var photo in loaded) photo.ManualCameraId = grouping.GetValueOrDefault(photo.Path);
        Assets.Clear(); Assets.AddRange(loaded); Changed?.Invoke(this, EventArgs.Empty);
    }
    public void Remove(HashSet<string> paths) { Assets.RemoveAll(p => paths.Contains(p.Path)); Changed?.Invoke(this, EventArgs.Empty); }
    public void Clear() { Assets.Clear(); Changed?.Invoke(this, EventArgs.Empty); }
    public void NotifyGroupingChanged() => Changed?.Invoke(this, EventArgs.Empty);
}
