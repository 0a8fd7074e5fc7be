/*
 * Decides which paths count as original photos and walks a folder to list them. A path qualifies
 * when its extension is in MetadataReader.Extensions and none of its directory segments is a
 * reserved .ExifExpert folder. EnumerateFolder applies the same test to every file it meets and
 * walks depth-first without recursion, avoiding reserved folders and reparse points.
 */
namespace RenameAndReorder.Core;

public static class PhotoImportPaths
{
    public static bool IsOriginalPhotoPath(string path)
    {
        // Only directory segments are checked, so a file named like the reserved folder is judged
        // by its extension alone.
        if (string.IsNullOrWhiteSpace(path)) return false;
        var parts = Segments(path);
        if (parts.Length == 0 || parts.Take(parts.Length - 1).Any(IsReservedDirectory))
            return false;
        return MetadataReader.Extensions.Contains(Path.GetExtension(parts[^1]));
    }

    public static IEnumerable<string> EnumerateFolder(
        string folder, bool recursive = false)
    {
        // Because this is an iterator, this check and the ones below run at the first MoveNext,
        // not when the method is called.
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        var root = new DirectoryInfo(Path.GetFullPath(folder));
        // A root inside a reserved folder yields nothing, a root that is a reparse point also
        // yields nothing, and a missing root throws.
        if (Segments(root.FullName).Any(IsReservedDirectory)) yield break;
        if (!root.Exists)
            throw new DirectoryNotFoundException(
                "The selected image folder no longer exists.");
        if ((root.Attributes & FileAttributes.ReparsePoint) != 0) yield break;
        var directories = new Stack<DirectoryInfo>();
        directories.Push(root);
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = false,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint,
            ReturnSpecialDirectories = false
        };
        // An explicit stack replaces recursion, so subfolders are visited in reverse order of
        // discovery. Subfolders that vanish or deny access are skipped, but the same errors on the
        // root propagate to the caller.
        while (directories.TryPop(out var current))
        {
            FileSystemInfo[] entries;
            try { entries = current.GetFileSystemInfos("*", options); }
            catch (DirectoryNotFoundException) when (
                current.FullName != root.FullName) { continue; }
            catch (UnauthorizedAccessException) when (
                current.FullName != root.FullName) { continue; }
            foreach (var entry in entries)
            {
                // This repeats the AttributesToSkip filter so that links and junctions are never
                // followed or yielded.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0)
                    continue;
                if (entry is DirectoryInfo directory)
                {
                    // Without recursion, directory entries are still seen but never queued.
                    if (recursive && !IsReservedDirectory(directory.Name))
                        directories.Push(directory);
                    continue;
                }
                if (IsOriginalPhotoPath(entry.FullName))
                    yield return entry.FullName;
            }
        }
    }
    /// <summary>
    /// Backslashes become slashes and empty pieces are dropped, so C:\a\\b splits into C:, a and b.
    /// </summary>
    private static string[] Segments(string path)
        => path.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);

    /// Case-insensitive, and tolerant of Windows' own silent trailing-dot
    /// and trailing-space stripping (".ExifExpert . " resolves to ".ExifExpert").
    private static bool IsReservedDirectory(string name) =>
        name.TrimEnd(' ', '.')
            .Equals(".ExifExpert", StringComparison.OrdinalIgnoreCase);
}
