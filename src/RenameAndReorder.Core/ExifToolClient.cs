/*
 * Wraps a bundled ExifTool executable so that photo metadata can be read, written and exported.
 * Every operation starts a fresh ExifTool process through Start, which makes the tool read its
 * arguments from standard input, one per line; SendAsync feeds those lines and then closes the
 * stream. ReadAsync turns the JSON output into PhotoAsset objects, and WriteAsync turns
 * MetadataEdit lists into one batched command. The sidecar and preview exports reuse ReadAsync,
 * RunAsync and ExtractPreviewAsync. Each export first writes a temporary file beside its
 * destination and then moves it into place.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>
/// The executable path is kept as given; Start checks on every call that the file exists and passes
/// verification.
/// </summary>
public sealed class ExifToolClient(string executable)
{
    public string Executable { get; } = executable;
    public bool IsAvailable => File.Exists(Executable);

    /// <summary>
    /// Each distinct full path is read in a single ExifTool run. Paths are compared
    /// case-insensitively, so "a.jpg" and "A.JPG" count as one file. The method throws if ExifTool
    /// returns a different number of records than there were distinct paths.
    /// </summary>
    public async Task<List<PhotoAsset>> ReadAsync(IEnumerable<string> paths, CancellationToken cancellation = default)
    {
        var unique = paths
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (unique.Length == 0) return [];
        // These ExifTool flags request JSON output, group-prefixed short tag names (-G1:4 adds a
        // copy-number group for duplicate tags), duplicate tags (-a), numeric values (-n) and
        // structured XMP (-struct).
        var args = new List<string>
        {
            "-json", "-G1:4", "-a", "-s", "-n", "-struct"
        };
        args.AddRange(unique);
        var result = await RunAsync(args, cancellation);
        // Empty or whitespace-only output is treated as an empty array, so parsing does not throw.
        // The mismatch check further down then reports the unread files.
        using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(result.Output) ? "[]" : result.Output);
        var photos = new List<PhotoAsset>();
        foreach (var item in document.RootElement.EnumerateArray())
        {
            // A record is rejected as a whole if any of its Warning properties mentions Brotli;
            // other warnings are kept as ordinary values.
            if (item.EnumerateObject().Any(property =>
                    property.Name.EndsWith(":Warning", StringComparison.OrdinalIgnoreCase)
                    && property.Value.ToString().Contains("Brotli", StringComparison.OrdinalIgnoreCase)))
            {
                throw new IOException("This photo contains compressed photo details that are temporarily unavailable while its reader receives a security update. It has not been added or changed. Ordinary photo details remain supported.");
            }
            // Copy-number groups are stripped from tag names, so duplicate instances collapse onto
            // one key. TryAdd keeps the first instance and drops the later ones. Clone is needed
            // because the JsonDocument is disposed when the method returns.
            var values = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var field in item.EnumerateObject())
                if (field.Name != "SourceFile")
                    values.TryAdd(WithoutInstanceGroup(field.Name), field.Value.Clone());
            photos.Add(new PhotoAsset
            {
                Path = Path.GetFullPath(item.GetProperty("SourceFile").GetString()!),
                Values = values
            });
        }
        if (photos.Count != unique.Length)
            throw new IOException("Some selected files could not be read. Check file access and retry.");

        // Photos for which none of the four lens-model fields gives a non-empty value get a second
        // ExifTool run that asks only for the composite lens ID and the Nikon lens tag.
        var missingLensNames = photos
            .Where(p => string.IsNullOrEmpty(p.First(
                "ExifIFD:LensModel",
                "Canon:LensModel",
                "Sony:LensModel",
                "XMP-aux:Lens")))
            .ToArray();
        if (missingLensNames.Length > 0)
        {
            var details = await RunAsync(
                new[] { "-json", "-G1", "-s", "-Composite:LensID", "-Nikon:Lens" }
                    .Concat(missingLensNames.Select(p => p.Path)),
                cancellation);
            using var lensDocument = JsonDocument.Parse(details.Output);
            foreach (var item in lensDocument.RootElement.EnumerateArray())
            {
                var path = Path.GetFullPath(item.GetProperty("SourceFile").GetString()!);
                var photo = missingLensNames.FirstOrDefault(
                    p => string.Equals(p.Path, path, StringComparison.OrdinalIgnoreCase));
                if (photo is null) continue;
                // The composite LensID is preferred over Nikon:Lens. The value found is stored
                // under the synthetic key "Display:Lens" rather than under either source tag name.
                if (item.TryGetProperty("Composite:LensID", out var lens)
                    || item.TryGetProperty("Nikon:Lens", out lens))
                    photo.Values["Display:Lens"] = lens.Clone();
            }
        }
        return photos;
    }

    /// <summary>
    /// Writes all jobs through one ExifTool process: each job is a separate command block, and the
    /// blocks are joined by -execute. The method returns ExifTool's trimmed stderr text, which
    /// holds any warnings; it throws if the exit code is non-zero or if stderr mentions "Error:".
    /// </summary>
    public async Task<string> WriteAsync(
        IReadOnlyList<(string Path, IReadOnlyList<MetadataEdit> Edits)> jobs,
        string valueDirectory,
        CancellationToken cancellation = default)
    {
        if (jobs.Count == 0) return "";
        Directory.CreateDirectory(valueDirectory);
        var commands = new List<string>();
        var jobIndex = 0;
        foreach (var (path, edits) in jobs)
        {
            // These options overwrite the file in place, keep its file modification date (-P),
            // take values as numeric (-n) and treat IPTC text as UTF-8. They are repeated for
            // every job because -execute starts a fresh option set.
            commands.AddRange(["-overwrite_original", "-P", "-n", "-charset", "iptc=UTF8"]);
            foreach (var edit in edits)
            {
                edit.Validate();
                if (edit.Mode == EditMode.Remove)
                {
                    // An empty assignment such as "-XMP-dc:Title=" tells ExifTool to delete that
                    // tag.
                    commands.Add("-" + edit.Key + "=");
                    continue;
                }
                if (edit.Mode == EditMode.ShiftTime)
                {
                    // The seconds value is parsed with the invariant culture, and its sign picks
                    // the operator. For example, Value "-90" on key K produces "-K-=0:0:0 0:0:90",
                    // which shifts the date back by 90 seconds.
                    var seconds = decimal.Parse(edit.Value, CultureInfo.InvariantCulture);
                    commands.Add($"-{edit.Key}{(seconds < 0 ? "-=" : "+=")}0:0:0 0:0:{Math.Abs(seconds).ToString(CultureInfo.InvariantCulture)}");
                    continue;
                }
                if (edit.Mode == EditMode.ShiftNumber)
                {
                    commands.Add("-" + edit.Key + "+=" + edit.Value);
                    continue;
                }
                // For Set-style edits, every value is written to its own UTF-8 file (without BOM)
                // in valueDirectory and passed with "<=", which makes ExifTool read the tag value
                // from that file. This keeps line breaks in values out of the argument stream,
                // where SendAsync would reject them.
                var field = FieldCatalog.Find(edit.Key);
                if (field.IsList)
                {
                    foreach (var item in edit.GetListValues())
                    {
                        var valuePath = Path.Combine(valueDirectory, Guid.NewGuid().ToString("N") + ".txt");
                        await File.WriteAllTextAsync(valuePath, item, new UTF8Encoding(false), cancellation);
                        // For list fields, each item becomes its own file and its own argument.
                        // Set replaces the list, RemoveListItems deletes the matching items, and
                        // any other mode appends.
                        var operation = edit.Mode switch
                        {
                            EditMode.Set => "<=",
                            EditMode.RemoveListItems => "-<=",
                            _ => "+<="
                        };
                        commands.Add("-" + edit.Key + operation + valuePath);
                    }
                    continue;
                }
                var directValuePath = Path.Combine(valueDirectory, Guid.NewGuid().ToString("N") + ".txt");
                await File.WriteAllTextAsync(directValuePath, edit.Value, new UTF8Encoding(false), cancellation);
                // Language-alternative fields are written to their default-language entry by
                // adding the "-x-default" suffix.
                var targetName = field.Type == "lang-alt" ? edit.Key + "-x-default" : edit.Key;
                commands.Add("-" + targetName + "<=" + directValuePath);
            }
            // The IPTC coded character set is declared as UTF-8 only when the job sets or changes
            // at least one IPTC tag; removals alone do not add it.
            if (edits.Any(e => e.Mode != EditMode.Remove && e.Key.StartsWith("IPTC:", StringComparison.OrdinalIgnoreCase)))
                commands.Add("-IPTC:CodedCharacterSet=UTF8");
            commands.Add(Path.GetFullPath(path));
            // No -execute follows the last job, because the end of input already ends the final
            // command.
            if (++jobIndex < jobs.Count) commands.Add("-execute");
        }
        var result = await RunAsync(commands, cancellation);
        if (result.ExitCode != 0 || result.Errors.Contains("Error:", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Metadata could not be written to the preview copies. Originals are untouched.\n"
                + result.Errors.Trim() + "\n" + result.Output.Trim());
        return result.Errors.Trim();
    }

    /// <summary>
    /// The tag is limited to three embedded-image names, so no other argument can reach ExifTool.
    /// "-b" returns the binary tag data unchanged on standard output. The bytes come back as-is
    /// even if the file lacks that tag or the output is not a JPEG, so callers check the result
    /// with IsJpeg.
    /// </summary>
    public async Task<byte[]> ExtractPreviewAsync(string path, string tag, CancellationToken cancellation = default)
    {
        if (tag is not ("PreviewImage" or "JpgFromRaw" or "ThumbnailImage"))
            throw new ArgumentException("Invalid preview field.");
        using var process = Start();
        await using var registration = cancellation.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch { }
        });
        using var memory = new MemoryStream();
        // Both output streams are drained before the arguments are sent, so the process cannot
        // block on a full pipe while this method is still writing to it.
        var copy = process.StandardOutput.BaseStream.CopyToAsync(memory, cancellation);
        var error = process.StandardError.ReadToEndAsync(cancellation);
        await SendAsync(process, ["-b", "-" + tag, Path.GetFullPath(path)], cancellation);
        await Task.WhenAll(copy, process.WaitForExitAsync(cancellation));
        await error;
        return memory.ToArray();
    }

    /// <summary>
    /// Runs one ExifTool process on the given arguments and returns its exit code and all of its
    /// stdout and stderr text. Cancellation kills the whole process tree, and any failure of that
    /// kill is ignored.
    /// </summary>
    private async Task<ToolResult> RunAsync(IEnumerable<string> args, CancellationToken cancellation)
    {
        using var process = Start();
        await using var registration = cancellation.Register(() =>
        {
            try { process.Kill(entireProcessTree: true); }
            catch { }
        });
        var stdout = process.StandardOutput.ReadToEndAsync(cancellation);
        var stderr = process.StandardError.ReadToEndAsync(cancellation);
        await SendAsync(process, args, cancellation);
        await process.WaitForExitAsync(cancellation);
        return new ToolResult(process.ExitCode, await stdout, await stderr);
    }

    private Process Start()
    {
        // The existence check and the engine verification run again before every process start,
        // not once per client.
        if (!IsAvailable) throw new FileNotFoundException("The bundled ExifTool engine is missing. Keep the Tools folder next to ExifDataEditorPro.exe.", Executable);
        ExifToolSecurity.VerifyBundledEngine(Executable);
        var info = new ProcessStartInfo(Executable)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8
        };
        ExifToolSecurity.ConfigureEnvironment(info);
        // The fixed arguments clear the config file (an empty -config), decode file names as
        // UTF-8, and make "-@ -" read the remaining arguments from standard input. LC_ALL=C pins
        // the process locale.
        info.Environment["LC_ALL"] = "C";
        foreach (var item in new[] { "-config", "", "-charset", "filename=UTF8", "-@", "-" })
            info.ArgumentList.Add(item);
        return Process.Start(info) ?? throw new IOException("ExifTool could not start.");
    }

    /// <summary>
    /// Writes each argument as one line. An argument containing CR, LF or NUL throws before it is
    /// written, because it would split into extra arguments or break the stream. Standard input is
    /// closed in every case, so ExifTool always sees the end of its argument list and can exit.
    /// </summary>
    private static async Task SendAsync(Process process, IEnumerable<string> args, CancellationToken cancellation)
    {
        try
        {
            foreach (var arg in args)
            {
                if (arg.Contains('\n') || arg.Contains('\r') || arg.Contains('\0'))
                    throw new ArgumentException("An argument contains a forbidden control character.");
                await process.StandardInput.WriteLineAsync(arg.AsMemory(), cancellation);
            }
            await process.StandardInput.FlushAsync(cancellation);
        }
        finally { process.StandardInput.Close(); }
    }

    /// <summary>
    /// Removes a ":Copy&lt;digits&gt;" group from a tag name; names without one, or with non-digit
    /// text after "Copy", are returned unchanged. For example, "IFD0:Copy1:Model" has start 4 and
    /// end 10, the text "1" parses as a number, and the result is "IFD0:" + "Model" = "IFD0:Model".
    /// </summary>
    private static string WithoutInstanceGroup(string name)
    {
        const string marker = ":Copy";
        var start = name.IndexOf(marker, StringComparison.Ordinal);
        if (start < 0) return name;
        var end = name.IndexOf(':', start + marker.Length);
        if (end < start + marker.Length + 1 ||
            !int.TryParse(name.AsSpan(start + marker.Length, end - start - marker.Length),
                NumberStyles.None, CultureInfo.InvariantCulture, out _))
            return name;
        return name[..(start + 1)] + name[(end + 1)..];
    }

    /// <summary>
    /// Writes one XMP sidecar per plan by copying the portable fields from the source photo. A
    /// destination that already exists throws instead of being overwritten. Photos with nothing to
    /// copy are skipped and reported in the notes.
    /// </summary>
    public async Task<MetadataExportResult> ExportSidecarsAsync(
        IReadOnlyList<MetadataExportPlan> plans,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        MetadataSidecars.ValidateExports(plans, ".xmp");
        var outputs = new List<string>();
        var notes = new List<string>();
        foreach (var plan in plans)
        {
            cancellation.ThrowIfCancellationRequested();
            var source = MetadataSidecars.ValidatePhoto(plan.Source);
            var destination = Path.GetFullPath(plan.Destination);
            if (!destination.EndsWith(".xmp", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Choose an XMP destination.");
            if (File.Exists(destination) || Directory.Exists(destination))
                throw new IOException("The output already exists: " + destination);
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = Path.Combine(Path.GetDirectoryName(destination)!, ".exif-export-" + Guid.NewGuid().ToString("N") + ".xmp");
            try
            {
                var photo = (await ReadAsync([source], cancellation)).Single();
                if (!string.IsNullOrEmpty(photo.Warning)) throw new IOException(photo.Warning);
                var args = new List<string> { "-n", "-tagsFromFile", source };
                foreach (var item in MetadataSidecars.PortableFields)
                {
                    if (FieldCatalog.Find(item.Key) is null)
                        continue;
                    // The catalog key is tried first and then its listed alternatives. The first
                    // tag that has a value on the photo becomes the copy source, written in the
                    // form "-Key<Source".
                    var sourceField = new[] { item.Key }.Concat(item.Value)
                        .FirstOrDefault(k => !string.IsNullOrEmpty(photo.Get(k)));
                    if (sourceField is not null) args.Add("-" + item.Key + "<" + sourceField);
                }
                // Three arguments means that only "-n -tagsFromFile source" was added, so no field
                // matched. The continue still runs the finally block, which finds no temporary
                // file to delete.
                if (args.Count == 3)
                {
                    notes.Add(Path.GetFileName(source) + ": no supported portable fields.");
                    continue;
                }
                args.Add(temporary);
                var result = await RunAsync(args, cancellation);
                if (result.ExitCode != 0 || !File.Exists(temporary))
                    throw new IOException("Could not export sidecar: " + result.Errors.Trim());
                cancellation.ThrowIfCancellationRequested();
                // The move refuses to overwrite, so a destination created while the export ran
                // still causes an error rather than being replaced.
                File.Move(temporary, destination, false);
                outputs.Add(destination);
                if (!string.IsNullOrWhiteSpace(result.Errors)) notes.Add(Path.GetFileName(source) + ": " + result.Errors.Trim());
                progress?.Report("Exported " + destination);
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        return new MetadataExportResult(outputs, notes);
    }

    /// <summary>
    /// Builds edit plans without changing any file. Each matched sidecar must read as an XMP file
    /// without warnings. The target photo is read again from disk instead of taken from the
    /// passed-in asset, so the onlyMissing decisions see its current values.
    /// </summary>
    public async Task<SidecarImportPlan> PlanSidecarImportAsync(
        IReadOnlyList<PhotoAsset> targets,
        string directory,
        bool onlyMissing,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default)
    {
        var notes = new List<string>();
        var plans = new List<FileEditPlan>();
        var matches = MetadataSidecars.MatchImports(targets, directory, notes);
        foreach (var match in matches)
        {
            cancellation.ThrowIfCancellationRequested();
            progress?.Report("Reading " + Path.GetFileName(match.Sidecar));
            var sidecar = (await ReadAsync([match.Sidecar], cancellation)).Single();
            if (sidecar.Get("File:FileType") != "XMP" || !string.IsNullOrEmpty(sidecar.Warning))
                throw new IOException("The matching sidecar is not a readable XMP file: "
                                      + match.Sidecar + ". " + sidecar.Warning);
            var target = (await ReadAsync([match.Photo.Path], cancellation)).Single();
            var edits = MetadataSidecars.ImportEdits(sidecar, onlyMissing, target, notes);
            if (edits.Count > 0) plans.Add(new FileEditPlan(match.Photo.Path, edits));
            else notes.Add(match.Photo.FileName + ": no eligible common XMP values to import.");
        }
        return new SidecarImportPlan(plans, notes);
    }

    /// <summary>
    /// "Automatic" tries JpgFromRaw, then PreviewImage, then ThumbnailImage, and keeps the first
    /// result that passes IsJpeg. A named type is tried alone. Photos without a usable preview are
    /// reported in the notes, not treated as errors.
    /// </summary>
    public async Task<MetadataExportResult> ExportEmbeddedPreviewsAsync(
        IReadOnlyList<MetadataExportPlan> plans,
        string preferredTag = "Automatic",
        IProgress<string>? progress = null,
        CancellationToken cancellation = default)
    {
        cancellation.ThrowIfCancellationRequested();
        MetadataSidecars.ValidateExports(plans, ".jpg");
        var tags = preferredTag switch
        {
            "Automatic" => new[] { "JpgFromRaw", "PreviewImage", "ThumbnailImage" },
            "PreviewImage" or "JpgFromRaw" or "ThumbnailImage" => new[] { preferredTag },
            _ => throw new ArgumentException("Choose an embedded JPEG preview type.")
        };
        var outputs = new List<string>();
        var notes = new List<string>();
        foreach (var plan in plans)
        {
            cancellation.ThrowIfCancellationRequested();
            var source = MetadataSidecars.ValidatePhoto(plan.Source);
            var destination = Path.GetFullPath(plan.Destination);
            // The destination must end in .jpg and must differ from the source path
            // (case-insensitive), so an export can never target the source photo itself.
            if (!destination.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase)
                || string.Equals(source, destination, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Preview exports need a separate JPEG destination.");
            if (File.Exists(destination) || Directory.Exists(destination))
                throw new IOException("The output already exists: " + destination);
            byte[]? bytes = null;
            string? selected = null;
            foreach (var tag in tags)
            {
                var candidate = await ExtractPreviewAsync(source, tag, cancellation);
                if (IsJpeg(candidate)) { bytes = candidate; selected = tag; break; }
            }
            if (bytes is null)
            {
                notes.Add(Path.GetFileName(source) + ": no readable embedded JPEG for the chosen preview type.");
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            var temporary = Path.Combine(Path.GetDirectoryName(destination)!, ".exif-preview-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await File.WriteAllBytesAsync(temporary, bytes, cancellation);
                cancellation.ThrowIfCancellationRequested();
                File.Move(temporary, destination, false);
                outputs.Add(destination);
                progress?.Report("Exported " + destination + " (" + selected + ")");
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
        return new MetadataExportResult(outputs, notes);
    }

    /// <summary>
    /// The bytes must number at least 32, start with the JPEG start-of-image marker followed by
    /// another marker byte, and end with the end-of-image marker. An empty extraction therefore
    /// fails.
    /// </summary>
    public static bool IsJpeg(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 32 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF
           && bytes[^2] == 0xFF && bytes[^1] == 0xD9;

    /// <summary>
    /// Holds the exit code and the full stdout and stderr text of one ExifTool run.
    /// </summary>
    private sealed record ToolResult(int ExitCode, string Output, string Errors);
}
