/*
 * Stores named metadata recipes as JSON files in one directory. Save validates a recipe, derives a
 * file name from a SHA-256 hash of its trimmed, upper-cased name, and hands it to Export. Export
 * writes to a temporary file beside the target and renames it over the target. List reads back up
 * to 1000 JSON files through Import and skips any that fail to open, parse or validate. Validate
 * runs on the way in and on the way out, so recipes that are read and recipes that are written
 * meet the same limits.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenameAndReorder.Core;

public sealed record MetadataPreset(string Name, IReadOnlyList<MetadataEdit> Edits)
{
    /// <summary>
    /// Defaults to 1, so recipe JSON that omits this property still passes the version check in
    /// Validate.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;

    public override string ToString() => Name;
}

public sealed class MetadataPresetStore
{
    /// <summary>
    /// The directory is not created until the first Save, which is why List must cope with it being
    /// absent.
    /// </summary>
    string directory;
    /// <summary>
    /// One limit serves both sides: the size of a file being imported and the serialized bytes
    /// being exported.
    /// </summary>
    public const int MaximumBytes = 1024 * 1024;
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        MaxDepth = 16
    };

    public MetadataPresetStore(string directory) => this.directory = directory;

    public IReadOnlyList<MetadataPreset> List()
    {
        // A missing directory yields an empty list rather than an exception.
        if (!Directory.Exists(directory)) return Array.Empty<MetadataPreset>();
        var result = new List<MetadataPreset>();
        // The cap limits how many files are parsed; which files fall inside it depends on the
        // order the filesystem enumerates them.
        foreach (var file in Directory.EnumerateFiles(directory, "*.json").Take(1000))
        {
            // Only these exception types are skipped; any other failure still propagates out of
            // List.
            try { result.Add(Import(file)); }
            catch (Exception exception) when (exception is IOException or JsonException or ArgumentException or UnauthorizedAccessException or NotSupportedException) { continue; }
        }
        // Sorting ignores case, and recipes whose names are equal are all kept.
        return result.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public void Save(MetadataPreset preset)
    {
        Validate(preset);
        Directory.CreateDirectory(directory);
        // Because the name is trimmed and upper-cased before hashing, "Trip" and " trip " map to
        // the same 64-character hex file name, so saving one replaces the other.
        Export(Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(preset.Name.Trim().ToUpperInvariant()))) + ".json"), preset);
    }

    public static MetadataPreset Import(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // An empty file is rejected before parsing; exactly 1048576 bytes is still accepted.
        if (stream.Length <= 0 || stream.Length > MaximumBytes) throw new ArgumentException("A recipe must be a JSON file smaller than 1 MB.");
        // A JSON null literal deserializes to null and is reported as not being a recipe.
        var preset = JsonSerializer.Deserialize<MetadataPreset>(stream, JsonOptions) ?? throw new ArgumentException("This file does not contain a metadata recipe.");
        Validate(preset);
        return preset;
    }

    public static void Export(string path, MetadataPreset preset)
    {
        Validate(preset);
        if (!Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Save metadata recipes with the .json extension.");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(preset, JsonOptions);
        if (bytes.Length > MaximumBytes) throw new ArgumentException("This recipe is too large to export (maximum 1 MB).");
        var destination = Path.GetFullPath(path);
        // The temporary file sits beside the destination so the move stays on one volume; the GUID
        // keeps concurrent writers apart, and CreateNew fails rather than reuse an existing file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".writing";
        try
        {
            // FileStream forces the data and length metadata to disk; the move
            // then replaces the old recipe in one filesystem rename.
            using (var target = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                target.Write(bytes);
                target.Flush(true);
            }
            // Overwrite is allowed so an existing recipe is replaced. After a successful move the
            // temporary file is gone, so the finally block only deletes it when writing or moving
            // failed.
            File.Move(temporary, destination, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public static void Validate(MetadataPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (preset.SchemaVersion != 1) throw new ArgumentException("This recipe uses an unsupported version.");
        // Length counts UTF-16 characters, and char.IsControl rejects tabs as well as line breaks.
        if (string.IsNullOrWhiteSpace(preset.Name) || preset.Name.Length > 120 || preset.Name.Any(char.IsControl))
            throw new ArgumentException("Give the recipe a name of 1–120 characters, without line breaks.");
        if (preset.Edits is null || preset.Edits.Count is < 1 or > 256)
            throw new ArgumentException("A recipe must contain 1–256 metadata changes.");
        // Null entries are rejected here, before the key comparison below reads e.Key.
        if (preset.Edits.Any(e => e is null)) throw new ArgumentException("A recipe contains an invalid change.");
        // Keys are compared case-insensitively, so "Title" and "title" in one recipe count as a
        // duplicate.
        if (preset.Edits.Select(e => e.Key).Distinct(StringComparer.OrdinalIgnoreCase).Count() != preset.Edits.Count)
            throw new ArgumentException("A recipe may contain only one operation per field.");
        foreach (var edit in preset.Edits)
        {
            // The edit's own rules run first, then the size limits: values up to 65536 characters,
            // lists up to 1024 entries of 8192 characters each.
            edit.Validate();
            if (edit.Value.Length > 64 * 1024 || edit.Value.Contains('\0'))
                throw new ArgumentException("A recipe value is too long or contains a null character.");
            if (edit.ListValues is { } values && (values.Count > 1024 || values.Any(v => v.Length > 8192)))
                throw new ArgumentException("A recipe list is too large.");
        }
    }
}
