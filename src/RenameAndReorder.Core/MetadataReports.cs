/*
 * Converts photo metadata to and from exchangeable reports, compares metadata, and turns an
 * imported report into edit plans. On export, Create builds a MetadataReport from PhotoAsset
 * values, and CreateWithHashesAsync can add per-photo hash fields to it. ToJson, ToCsv and ToHtml
 * then serialize the report. On import, ParseJson or ParseCsv checks the text against the shared
 * limits and rebuilds a MetadataReport. PrepareImport then matches report photos to selected files
 * by filename and sends each chosen value through MakeImportEdit, collecting preview rows and
 * errors. SameValue supports both Compare and the unchanged check during import.
 */
namespace RenameAndReorder.Core;

using System.Globalization;
using System.Text;
using System.Text.Json;

/// <summary>Exchangeable photo-metadata report formats and semantic comparison helpers.</summary>
public static class MetadataReports
{
    /// <summary>
    /// ToJson writes this format name and version, and ParseJson requires both exactly; the CSV
    /// form carries neither.
    /// </summary>
    public const string Format = "exif-data-editor-pro-metadata";
    public const int Version = 1;
    /// <summary>
    /// Measured in UTF-8 bytes by CheckSize. MaximumEntries counts rows across the whole report,
    /// not per photo. MaximumValueCharacters applies to raw JSON text in parsers and to the final
    /// raw string in MakeImportEdit.
    /// </summary>
    public const int MaximumImportBytes = 16 * 1024 * 1024;
    public const int MaximumPhotos = 10_000;
    public const int MaximumEntries = 250_000;
    public const int MaximumValueCharacters = 65_536;

    /// <summary>
    /// Keys removed from reports unless includePaths is set; the case-insensitive set also strips
    /// differently cased spellings.
    /// </summary>
    private static readonly HashSet<string> PathFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "SourceFile", "System:Directory", "File:Directory",
    };

    /// <summary>Creates a canonical report using original photo order.</summary>
    public static MetadataReport Create(IEnumerable<PhotoAsset> photos, bool includePaths = false) =>
        new(photos.Select((p, i) => new MetadataReportPhoto(
                (i + 1).ToString(CultureInfo.InvariantCulture), p.FileName, includePaths ? p.Path : null,
                p.Values.Where(v => includePaths || !PathFields.Contains(v.Key))
                    .OrderBy(v => v.Key, StringComparer.Ordinal)
                    .ToDictionary(v => v.Key, v => v.Value.Clone(), StringComparer.OrdinalIgnoreCase)))
            .ToArray());

    /// <summary>Creates a report and authenticates each photo independently without loading it fully into RAM.</summary>
    public static async Task<MetadataReport> CreateWithHashesAsync(
        IReadOnlyList<PhotoAsset> photos,
        bool includePaths = false,
        IProgress<string>? progress = null,
        CancellationToken cancellation = default)
    {
        // Create numbers photos in input order, so report.Photos[i] describes photos[i], which the
        // loop below relies on.
        var report = Create(photos, includePaths);
        var result = new List<MetadataReportPhoto>();
        for (int i = 0; i < photos.Count; i++)
        {
            // Cancellation is checked once per photo, before its hash starts.
            cancellation.ThrowIfCancellationRequested();
            var photo = photos[i];
            progress?.Report($"Calculating SHA-256 · {i + 1:N0} / {photos.Count:N0} · {photo.FileName}");
            // Length and both timestamps are captured before hashing and compared afterwards to
            // detect a write during the hash; a file already missing makes Length throw here.
            var before = new FileInfo(photo.Path);
            long length = before.Length;
            var modified = before.LastWriteTimeUtc;
            var created = before.CreationTimeUtc;
            string hash = await MetadataTransactions.HashAsync(photo.Path, cancellation);
            var after = new FileInfo(photo.Path);
            // Any difference aborts the whole export with IOException, so no partially hashed
            // report is returned.
            if (!after.Exists || after.Length != length || after.LastWriteTimeUtc != modified || after.CreationTimeUtc != created)
                throw new IOException("A photo changed while hashing. Reload it and export again: " + photo.FileName);
            // A fresh dictionary with cloned values leaves the report from Create untouched; the
            // two report keys added next replace any existing key of the same name, ignoring case.
            var values = report.Photos[i].Metadata.ToDictionary(p => p.Key, p => p.Value.Clone(), StringComparer.OrdinalIgnoreCase);
            values["Report:SHA256"] = JsonSerializer.SerializeToElement(hash);
            // Each photo gets its own UTC time, written as a round-trip "O" string.
            values["Report:HashCalculatedUtc"] = JsonSerializer.SerializeToElement(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            // The with expression keeps Id, FileName and Path and swaps only the metadata.
            result.Add(report.Photos[i] with { Metadata = values });
        }
        return new MetadataReport(result);
    }

    /// <summary>Serializes a valid UTF-8 JSON report without a byte-order mark.</summary>
    public static string ToJson(MetadataReport report)
    {
        using var ms = new MemoryStream();
        // The writer sits in an inner using block so it is flushed and disposed before
        // ms.ToArray(); otherwise buffered output could be missing from the string.
        using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("format", Format);
            writer.WriteNumber("version", Version);
            writer.WriteStartArray("photos");
            foreach (var photo in report.Photos)
            {
                writer.WriteStartObject();
                writer.WriteString("id", photo.Id);
                writer.WriteString("fileName", photo.FileName);
                // Path is omitted when null; ParseJson ignores it either way and sets Path to
                // null.
                if (photo.Path is not null) writer.WriteString("path", photo.Path);
                writer.WriteStartObject("metadata");
                foreach (var value in photo.Metadata)
                {
                    // Keys are written as stored; ParseJson rejects names that repeat ignoring
                    // case, so reports from case-insensitive dictionaries read back cleanly.
                    writer.WritePropertyName(value.Key);
                    value.Value.WriteTo(writer);
                }
                writer.WriteEndObject();
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>Serializes the same data as rows. Values are JSON so types remain lossless.</summary>
    public static string ToCsv(MetadataReport report)
    {
        // The Path column appears if any photo has a path; photos without one then get an empty
        // cell.
        bool paths = report.Photos.Any(p => p.Path is not null);
        var result = new StringBuilder();
        // Every cell is quoted and inner quotes are doubled after the spreadsheet guard. For
        // example =A1 becomes '=A1 and is written as "'=A1". Rows end with the platform newline,
        // which CsvRows accepts as either CRLF or LF.
        void Row(IEnumerable<string> cells) => result.AppendLine(string.Join(",",
            cells.Select(v => "\"" + ProtectSpreadsheet(v).Replace("\"", "\"\"") + "\"")));
        Row(paths ? ["PhotoId", "FileName", "Tag", "Type", "ValueJson", "Path"]
            : ["PhotoId", "FileName", "Tag", "Type", "ValueJson"]);
        foreach (var photo in report.Photos)
        {
            // A placeholder row keeps a photo with no metadata in the file; ParseCsv recognises
            // the exact triple "", "Empty", "null" and registers the photo without adding an
            // entry.
            if (photo.Metadata.Count == 0) Row([photo.Id, photo.FileName, "", "Empty", "null", .. paths ? [photo.Path ?? ""] : Array.Empty<string>()]);
            foreach (var entry in photo.Metadata)
                Row([photo.Id, photo.FileName, entry.Key, entry.Value.ValueKind.ToString(), entry.Value.GetRawText(), .. paths ? [photo.Path ?? ""] : Array.Empty<string>()]);
        }
        return result.ToString();
    }

    /// <summary>Creates a human-readable HTML report with exclusively encoded values.</summary>
    public static string ToHtml(MetadataReport report)
    {
        // The Content-Security-Policy allows only inline styles, so the page loads no scripts,
        // images or other resources.
        var result = new StringBuilder(
            "<!doctype html><html lang=\"en\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">" +
            "<meta http-equiv=\"Content-Security-Policy\" content=\"default-src 'none'; style-src 'unsafe-inline'\">" +
            "<title>Metadata report · Photo Time Fixer</title><style>body{font:15px system-ui,sans-serif;color:#182c28;" +
            "margin:32px;line-height:1.5}h1{font-size:28px}h2{margin-top:32px;overflow-wrap:anywhere}p{color:#536460}" +
            "table{border-collapse:collapse;width:100%;table-layout:fixed}th,td{border-bottom:1px solid #d6e1dd;" +
            "text-align:left;padding:9px;vertical-align:top;overflow-wrap:anywhere;white-space:pre-wrap}" +
            "th{background:#edf3ef}th:nth-child(1){width:30%}th:nth-child(2){width:12%}" +
            "@media print{body{margin:12mm}h2{break-after:avoid}tr{break-inside:avoid}thead{display:table-header-group}}" +
            "</style></head><body><h1>Photo Time Fixer</h1><p>Local metadata report · recorded values are editable claims, not proof of authenticity. Reports may contain locations, identities and other private information. Use your browser’s Print command to save a PDF.</p>");
        foreach (var photo in report.Photos)
        {
            // Every value taken from the report goes through Html encoding; ValueKind is an enum
            // name and is appended directly.
            result.Append("<section><h2>").Append(Html(photo.FileName)).Append("</h2>");
            if (photo.Path is not null) result.Append("<p>").Append(Html(photo.Path)).Append("</p>");
            result.Append("<table><thead><tr><th>Field</th><th>Type</th><th>Raw value</th></tr></thead><tbody>");
            // Readable shows strings without JSON quotes and every other kind as raw JSON text.
            foreach (var entry in photo.Metadata)
                result.Append("<tr><td>").Append(Html(entry.Key)).Append("</td><td>").Append(entry.Value.ValueKind)
                    .Append("</td><td>").Append(Html(Readable(entry.Value))).Append("</td></tr>");
            result.Append("</tbody></table></section>");
        }
        return result.Append("</body></html>").ToString();
    }

    /// <summary>Compares the union of metadata tags in the same order.</summary>
    public static IReadOnlyList<MetadataComparisonRow> Compare(PhotoAsset left, PhotoAsset right)
    {
        // Keys are unioned and sorted ignoring case. Each TryGetValue below uses that dictionary's
        // own comparer, so a key found only in a different casing is matched only if that
        // dictionary ignores case.
        return left.Values.Keys.Union(right.Values.Keys, StringComparer.OrdinalIgnoreCase)
            .OrderBy(k => k, StringComparer.OrdinalIgnoreCase).Select(key =>
            {
                bool hasLeft = left.Values.TryGetValue(key, out var l);
                bool hasRight = right.Values.TryGetValue(key, out var r);
                // The last argument flags a difference when a key exists on one side only, or on
                // both with SameValue false. For example a Number 5 on the left and a missing key
                // on the right gives "5", "(not present)", "Number", "Missing" and true.
                return new MetadataComparisonRow(key, Group(key), hasLeft ? Readable(l) : "(not present)",
                    hasRight ? Readable(r) : "(not present)", hasLeft ? l.ValueKind.ToString() : "Missing",
                    hasRight ? r.ValueKind.ToString() : "Missing", hasLeft != hasRight || (hasLeft && !SameValue(l, r)));
            }).ToArray();
    }

    /// <summary>
    /// Takes the text before the first colon, so "ExifIFD:CreateDate" gives "ExifIFD"; a key with
    /// no colon falls into "Other".
    /// </summary>
    public static string Group(string key) => key.Contains(':') ? key[..key.IndexOf(':')] : "Other";
    public static string Readable(JsonElement value) => value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : value.GetRawText();

    /// <summary>
    /// Compares structurally rather than by text. Numbers that fit decimal compare by value, so 1.0
    /// equals 1 and 1e2 equals 100; otherwise raw text decides. Arrays compare in order. Objects
    /// need equal property counts, and each left property must match a right property found by
    /// exact name. True, False and Null are equal once their kinds match.
    /// </summary>
    public static bool SameValue(JsonElement a, JsonElement b)
    {
        if (a.ValueKind != b.ValueKind) return false;
        return a.ValueKind switch
        {
            JsonValueKind.String => a.GetString() == b.GetString(),
            JsonValueKind.Number => a.TryGetDecimal(out var da) && b.TryGetDecimal(out var db) ? da == db : a.GetRawText() == b.GetRawText(),
            JsonValueKind.Array => a.GetArrayLength() == b.GetArrayLength() && a.EnumerateArray().Zip(b.EnumerateArray()).All(v => SameValue(v.First, v.Second)),
            JsonValueKind.Object => a.EnumerateObject().Count() == b.EnumerateObject().Count() && a.EnumerateObject().All(p => b.TryGetProperty(p.Name, out var o) && SameValue(p.Value, o)),
            JsonValueKind.True or JsonValueKind.False or JsonValueKind.Null => true,
            _ => a.GetRawText() == b.GetRawText(),
        };
    }

    /// <summary>Parses and validates a JSON report, filenames and raw values.</summary>
    public static MetadataReport ParseJson(string text)
    {
        // Size is checked before parsing so oversized text is never tokenised.
        CheckSize(text);
        // Nesting deeper than 24 makes JsonDocument.Parse throw a JsonException rather than a
        // FormatException.
        using var document = JsonDocument.Parse(text, new JsonDocumentOptions { MaxDepth = 24 });
        var root = document.RootElement;
        // Duplicate names are rejected ignoring case, while TryGetProperty below matches exactly,
        // so a root with only "Format" fails the format check.
        RequireObject(root, "report"); UniqueProperties(root);
        // The version must read as the integer 1; TryGetInt32 fails for 1.0, which is rejected.
        if (!root.TryGetProperty("format", out var format) || format.ValueKind != JsonValueKind.String ||
            format.GetString() != Format || !root.TryGetProperty("version", out var version) ||
            !version.TryGetInt32(out int versionNumber) || versionNumber != Version)
            throw new FormatException("Choose a JSON metadata report exported by Photo Time Fixer (version 1).");
        // A missing photos property, a non-array or more than MaximumPhotos items all produce the
        // same message.
        if (!root.TryGetProperty("photos", out var photosElement) || photosElement.ValueKind != JsonValueKind.Array || photosElement.GetArrayLength() > MaximumPhotos)
            throw new FormatException("The report must contain at most 10,000 photos.");
        var photos = new List<MetadataReportPhoto>();
        // IDs compare ordinally, so "a" and "A" count as distinct photos.
        var ids = new HashSet<string>(StringComparer.Ordinal);
        int entryCount = 0;
        foreach (var item in photosElement.EnumerateArray())
        {
            RequireObject(item, "photo"); UniqueProperties(item);
            // The ID must be 1 to 100 characters and the filename 1 to 255.
            string id = TextProperty(item, "id", 100), fileName = TextProperty(item, "fileName", 255);
            if (!ids.Add(id)) throw new FormatException("The report repeats a photo ID.");
            ValidateName(fileName);
            // Any "path" property is ignored; parsed photos always get a null path.
            if (!item.TryGetProperty("metadata", out var metadataElement)) throw new FormatException("A photo is missing its metadata object.");
            RequireObject(metadataElement, "metadata");
            var metadata = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in metadataElement.EnumerateObject())
            {
                // Tag and value are checked before counting, and the count runs across all photos.
                CheckTag(kv.Name); CheckValue(kv.Value);
                if (++entryCount > MaximumEntries) throw new FormatException("The report exceeds 250,000 metadata rows.");
                // The clone keeps the value valid after the document is disposed at method end.
                // The case-insensitive dictionary treats "A:b" and "a:B" as a repeat.
                if (!metadata.TryAdd(kv.Name, kv.Value.Clone())) throw new FormatException("A photo repeats a metadata field: " + kv.Name);
            }
            photos.Add(new MetadataReportPhoto(id, fileName, null, metadata));
        }
        return new MetadataReport(photos);
    }

    /// <summary>Parses and validates a CSV report written by <see cref="ToCsv"/>.</summary>
    public static MetadataReport ParseCsv(string text)
    {
        CheckSize(text);
        // The header cells are not unprotected, so they must match exactly.
        var rows = CsvRows(text);
        if (rows.Count == 0) throw new FormatException("The CSV is empty.");
        string[] required = ["PhotoId", "FileName", "Tag", "Type", "ValueJson"];
        var header = rows[0];
        // A sixth column is accepted only when it is named exactly "Path".
        bool withPath = header.Count == 6 && header[5] == "Path";
        if (header.Count != (withPath ? 6 : 5) || !header.Take(5).SequenceEqual(required))
            throw new FormatException("Choose the CSV format exported by Photo Time Fixer: PhotoId, FileName, Tag, Type, ValueJson, and optional Path.");
        var byPhoto = new Dictionary<string, (string FileName, Dictionary<string, JsonElement> Metadata)>(StringComparer.Ordinal);
        int entryCount = 0;
        foreach (var originalRow in rows.Skip(1))
        {
            // Every data row must have as many cells as the header.
            if (originalRow.Count != header.Count) throw new FormatException("A CSV row has the wrong number of columns.");
            // Reverses the apostrophe that ToCsv adds before formula-like text.
            var row = originalRow.Select(UnprotectSpreadsheet).ToArray();
            string id = row[0], fileName = row[1];
            if (id.Length is 0 or > 100) throw new FormatException("Invalid photo ID.");
            ValidateName(fileName);
            // The first row for an ID creates its photo; later rows for the same ID add entries to
            // it.
            if (!byPhoto.TryGetValue(id, out var photo))
            {
                if (byPhoto.Count >= MaximumPhotos) throw new FormatException("The report exceeds 10,000 photos.");
                photo = (fileName, new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase));
                byPhoto.Add(id, photo);
            }
            if (photo.FileName != fileName) throw new FormatException("The same photo ID has conflicting filenames.");
            // The empty-photo placeholder registers the photo but adds no entry.
            if (row[2] == "" && row[3] == "Empty" && row[4] == "null") continue;
            CheckTag(row[2]);
            // Each ValueJson cell is parsed on its own; its document is disposed at the end of the
            // iteration, so the element is cloned below.
            using var value = JsonDocument.Parse(row[4], new JsonDocumentOptions { MaxDepth = 20 });
            CheckValue(value.RootElement);
            // The Type cell must equal the parsed kind name exactly, e.g. 3 must say Number and
            // "x" must say String.
            if (value.RootElement.ValueKind.ToString() != row[3])
                throw new FormatException("A CSV value does not match its Type column: " + row[2]);
            if (++entryCount > MaximumEntries) throw new FormatException("The report exceeds 250,000 metadata rows.");
            if (!photo.Metadata.TryAdd(row[2], value.RootElement.Clone()))
                throw new FormatException("A photo repeats a metadata field: " + row[2]);
        }
        // CSV imports never carry a path, even when the Path column is present.
        return new MetadataReport(byPhoto.Select(p => new MetadataReportPhoto(p.Key, p.Value.FileName, null, p.Value.Metadata)).ToArray());
    }

    /// <summary>Accepts only individually safe, raw metadata used by Photo Time Fixer; GPS changes must
    /// include their companion reference and every changed photo must map to one selected file.</summary>
    public static MetadataImportReview PrepareImport(MetadataReport report, IReadOnlyList<PhotoAsset> selectedTargets,
        IEnumerable<string> selectedKeys)
    {
        // Requested keys match report keys ignoring case.
        var requested = selectedKeys.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var preview = new List<MetadataImportRow>();
        var errors = new List<string>();
        var plans = new List<FileEditPlan>();
        // Targets are deduplicated by path and then grouped by filename. The same filename in two
        // folders forms a group of two and is rejected further down.
        var byName = selectedTargets.DistinctBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
            .GroupBy(p => p.FileName, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.ToArray(), StringComparer.OrdinalIgnoreCase);
        // Filenames that repeat in the report cannot be matched to a single file, so each such
        // photo is reported as an error.
        var duplicateReportNames = report.Photos.GroupBy(p => p.FileName, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var photo in report.Photos)
        {
            // The key set is copied for each photo because GPS expansion depends on that photo's
            // values.
            var expandedKeys = new HashSet<string>(requested, StringComparer.OrdinalIgnoreCase);
            bool invalidPair = false;
            // If any requested key belongs to a group, the whole group is checked and added. A
            // group is invalid when some member has a non-empty value but not every member does.
            // For example, a latitude without its LatitudeRef blocks that photo, and requesting
            // only GPSLatitude imports all four keys.
            foreach (string[] pair in new[] {
                new[] { "GPS:GPSLatitude", "GPS:GPSLatitudeRef", "GPS:GPSLongitude", "GPS:GPSLongitudeRef" },
                new[] { "GPS:GPSAltitude", "GPS:GPSAltitudeRef" }})
            if (pair.Any(requested.Contains))
            {
                // Keep coordinates and their explicit cardinal references together.
                if (pair.Any(k => photo.Metadata.TryGetValue(k, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) &&
                                  (v.ValueKind != JsonValueKind.String || !string.IsNullOrEmpty(v.GetString()))) && !pair.All(k =>
                        photo.Metadata.TryGetValue(k, out var v) && v.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined) &&
                        (v.ValueKind != JsonValueKind.String || !string.IsNullOrEmpty(v.GetString()))))
                { errors.Add(photo.FileName + ": imported GPS coordinates or altitude are missing a companion reference. Include the complete GPS group in the report."); invalidPair = true; }
                expandedKeys.UnionWith(pair);
            }
            // The error is already recorded, so the photo contributes no preview rows.
            if (invalidPair) continue;
            // Only requested keys, plus their expanded GPS groups, are considered.
            var metadata = photo.Metadata.Where(t => expandedKeys.Contains(t.Key)).ToArray();
            // Blank/absent report fields are not instructions to erase existing data.
            if (metadata.Length == 0) continue;
            // Matching checks run only for photos with something to import, and they run in this
            // order: repeated report name, then no match, then several matches.
            if (duplicateReportNames.Contains(photo.FileName)) { errors.Add(photo.FileName + ": repeated filename in the report; import each folder separately."); continue; }
            if (!byName.TryGetValue(photo.FileName, out var matches)) { errors.Add(photo.FileName + ": no matching photo in the selected workspace files."); continue; }
            if (matches.Length != 1) { errors.Add(photo.FileName + ": matches more than one selected photo; select just one folder first."); continue; }
            var target = matches[0]; var edits = new List<MetadataEdit>();
            foreach (var entry in metadata)
            {
                // The target's current value is shown in every preview row, including blocked
                // ones.
                string current = target.Values.TryGetValue(entry.Key, out var currentValue) ? Readable(currentValue) : "(not present)";
                try
                {
                    // Null, an empty string and an empty array are previewed as skipped and never
                    // produce an edit.
                    if (entry.Value.ValueKind is JsonValueKind.Null ||
                        (entry.Value.ValueKind is JsonValueKind.String && entry.Value.GetString() == "") ||
                        (entry.Value.ValueKind is JsonValueKind.Array && entry.Value.GetArrayLength() == 0))
                    { preview.Add(new(photo.FileName, entry.Key, current, Readable(entry.Value), "Skipped · empty values never delete fields")); continue; }
                    // The edit is built before the unchanged check, so an invalid value is blocked
                    // even when it equals the current one.
                    var edit = MakeImportEdit(entry.Key, entry.Value);
                    if (target.Values.TryGetValue(entry.Key, out var oldJson) && SameValue(oldJson, entry.Value))
                    { preview.Add(new(photo.FileName, entry.Key, current, Readable(entry.Value), "Unchanged")); continue; }
                    edits.Add(edit); preview.Add(new(photo.FileName, entry.Key, current, Readable(entry.Value), "Ready · exact preview required"));
                }
                catch (ArgumentException ex) { errors.Add($"{photo.FileName} · {entry.Key}: {ex.Message}"); preview.Add(new(photo.FileName, entry.Key, current, Readable(entry.Value), "Blocked · " + ex.Message)); }
            }
            // A plan is added only for a target with at least one changed field.
            if (edits.Count > 0) plans.Add(new FileEditPlan(target.Path, edits));
        }
        // Any error empties the plan list, so the import is all or nothing. The preview stays
        // complete and duplicate error messages are collapsed.
        return new MetadataImportReview(errors.Count == 0 ? plans : [], preview, errors.Distinct().ToArray());
    }

    /// <summary>Converts one reported raw value into a safe ExifTool edit. Null, objects and undefined values are rejected.</summary>
    public static MetadataEdit MakeImportEdit(string key, JsonElement value)
    {
        // FieldCatalog.Find returning null marks the key as not importable.
        var field = FieldCatalog.Find(key) ?? throw new ArgumentException("This field is read-only or unsupported.");
        if (value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Object or JsonValueKind.Null)
            throw new ArgumentException("Structured or empty values cannot be imported into this field.");
        string? raw; IReadOnlyList<string>? list = null;
        if (field.IsList)
        {
            // For list fields a single scalar is treated as a one-item list.
            var items = value.ValueKind == JsonValueKind.Array ? value.EnumerateArray().ToArray() : [value];
            if (items.Any(e => e.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.Null))
                throw new ArgumentException("Only a flat list of scalar values can be imported.");
            // Readable drops string quotes, so ["a", 2, true] becomes the items a, 2 and true, and
            // the raw value a;2;true.
            var text = items.Select(Readable).ToArray();
            if (text.Any(s => s.Length == 0 || s.Contains('\0'))) throw new ArgumentException("List items containing null characters or empty items cannot be imported.");
            // The joined string and the separate items are both passed on, the items through
            // ListValues.
            raw = string.Join(";", text); list = text;
        }
        else
        {
            // A non-list field takes only a scalar; strings are unquoted and numbers or booleans
            // keep their JSON text.
            if (value.ValueKind == JsonValueKind.Array) throw new ArgumentException("This field does not accept a list.");
            raw = Readable(value); if (raw.Contains('\0')) throw new ArgumentException("Null characters are not supported.");
        }
        // For lists the limit applies to the joined string, separators included.
        if (raw.Length > MaximumValueCharacters) throw new ArgumentException("The value is too long.");
        // The six timestamp fields must pass MetadataReader.TryParse; list fields skip this check.
        if (!field.IsList && new[] { "ExifIFD:DateTimeOriginal", "ExifIFD:CreateDate", "IFD0:ModifyDate",
                "Composite:SubSecDateTimeOriginal", "Composite:SubSecCreateDate", "Composite:SubSecModifyDate" }
            .Contains(field.Key, StringComparer.OrdinalIgnoreCase) && !MetadataReader.TryParse(raw, out _))
            throw new ArgumentException("Use a complete EXIF timestamp, with optional fractions and UTC offset.");
        // Float style with the invariant culture accepts forms such as 1e3 and -2.5, but not NaN,
        // Infinity or a comma decimal separator.
        if (field.IsNumeric && !decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
            throw new ArgumentException("This field requires a finite numeric raw value.");
        // Every imported edit uses EditMode.Set, and Validate runs the edit's own checks before it
        // is returned.
        var edit = new MetadataEdit(field.Key, EditMode.Set, raw) { ListValues = list }; edit.Validate();
        return edit;
    }

    private static string Html(string text) => System.Net.WebUtility.HtmlEncode(text);
    /// <summary>
    /// Flags text starting with an apostrophe, tab, CR or LF, and text whose first non-whitespace
    /// character is =, +, - or @. For example " =1" and the number -5 are both flagged.
    /// </summary>
    private static bool NeedsSpreadsheetProtection(string text)
    {
        // A real leading apostrophe is flagged too, so it survives a round trip: 'x is written as
        // ''x and read back as 'x.
        if (text.StartsWith('\'') || text.StartsWith('\t') || text.StartsWith('\r') || text.StartsWith('\n')) return true;
        var trimmed = text.TrimStart(' ', '\t', '\r', '\n');
        return trimmed.Length > 0 && "=+-@".Contains(trimmed[0]);
    }
    private static string ProtectSpreadsheet(string text) => NeedsSpreadsheetProtection(text) ? "'" + text : text;
    /// <summary>
    /// The apostrophe is removed only when the rest would itself have been flagged, so 'abc, which
    /// ToCsv would never produce, is kept as it is.
    /// </summary>
    private static string UnprotectSpreadsheet(string text) =>
        text.StartsWith('\'') && NeedsSpreadsheetProtection(text[1..]) ? text[1..] : text;
    /// <summary>
    /// Counts UTF-8 bytes, not characters, against the 16 MiB limit.
    /// </summary>
    private static void CheckSize(string text) { if (Encoding.UTF8.GetByteCount(text) > MaximumImportBytes) throw new FormatException("Import reports must be 16 MB or smaller. Export fewer photos at a time."); }
    private static void RequireObject(JsonElement value, string label) { if (value.ValueKind != JsonValueKind.Object) throw new FormatException("The " + label + " must be a JSON object."); }
    /// <summary>
    /// JsonDocument keeps duplicate property names, so repeats are caught here, ignoring case.
    /// </summary>
    private static void UniqueProperties(JsonElement value)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in value.EnumerateObject())
            if (!names.Add(property.Name)) throw new FormatException("Repeated JSON property: " + property.Name);
    }
    /// <summary>
    /// Requires a string of 1 to maximum characters; any other kind or length throws.
    /// </summary>
    private static string TextProperty(JsonElement item, string property, int maximum)
    {
        if (!item.TryGetProperty(property, out var value) || value.ValueKind != JsonValueKind.String ||
            value.GetString() is not { Length: > 0 } s || s.Length > maximum) throw new FormatException("Invalid or missing " + property + ".");
        return s;
    }
    /// <summary>
    /// Rejects both separators, NUL, "." and ".." so a report name cannot point outside a folder;
    /// all other characters are allowed.
    /// </summary>
    private static void ValidateName(string name)
    {
        if (name.Length is 0 or > 255 || name.IndexOfAny(['/', '\\', '\0']) >= 0 || name is "." or "..")
            throw new FormatException("Each filename must be a simple filename, never a path.");
    }
    /// <summary>
    /// Field names must be 1 to 256 characters with no control characters.
    /// </summary>
    private static void CheckTag(string tag) { if (tag.Length is 0 or > 256 || tag.Any(char.IsControl)) throw new FormatException("Invalid metadata field name."); }
    /// <summary>
    /// Checks each nested element as well: every raw text must fit the limit, and nested objects
    /// must have unique property names. Recursion depth is bounded by the parser's MaxDepth.
    /// </summary>
    private static void CheckValue(JsonElement value)
    {
        if (value.GetRawText().Length > MaximumValueCharacters) throw new FormatException("A metadata value exceeds 65,536 characters.");
        if (value.ValueKind == JsonValueKind.Object) { UniqueProperties(value); foreach (var kv in value.EnumerateObject()) CheckValue(kv.Value); }
        else if (value.ValueKind == JsonValueKind.Array) foreach (var child in value.EnumerateArray()) CheckValue(child);
    }
    /// <summary>
    /// A character-by-character state machine that returns rows of unescaped cells, accepting
    /// quoted and unquoted cells and CRLF, LF or lone CR line breaks.
    /// </summary>
    private static List<List<string>> CsvRows(string text)
    {
        // Removes a leading byte-order mark, and repeated marks as well.
        text = text.TrimStart('\uFEFF');
        var rows = new List<List<string>>(); var row = new List<string>(); var cell = new StringBuilder();
        // quoted means inside a quoted cell; quoteClosed means a closing quote was seen, so only a
        // comma or line break may follow.
        bool quoted = false, quoteClosed = false;
        // More than six cells in a row throws, since no valid header has more.
        void AddCell() { row.Add(cell.ToString()); cell.Clear(); quoteClosed = false; if (row.Count > 6) throw new FormatException("The CSV has too many columns."); }
        // A row holding one empty cell is a blank line and is dropped. The limit of 260,001 rows
        // equals a header, plus MaximumEntries, plus one placeholder for each of MaximumPhotos.
        void AddRow() { if (row.Count != 1 || row[0].Length != 0) rows.Add(row); row = []; if (rows.Count > 260_001) throw new FormatException("The CSV contains too many rows."); }
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (quoted)
            {
                // A doubled quote inside a quoted cell becomes one literal quote; a single quote
                // ends the cell.
                if (c == '"') { if (i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; } else { quoted = false; quoteClosed = true; } }
                else cell.Append(c);
            }
            else if (c == ',' || c == '\n' || c == '\r') { AddCell(); if (c != ',') { AddRow(); if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++; } }
            else
            {
                // Text after a closing quote, as in "a"b, is rejected.
                if (quoteClosed) throw new FormatException("Unexpected text after a quoted CSV field.");
                // A quote may only open a cell, never appear midway through an unquoted one.
                if (c == '"') { if (cell.Length != 0) throw new FormatException("Unexpected quote inside an unquoted CSV field."); quoted = true; }
                else cell.Append(c);
            }
            // The field limit leaves room above MaximumValueCharacters for the quoting and
            // apostrophe that ToCsv adds.
            if (cell.Length > MaximumValueCharacters + 1024) throw new FormatException("A CSV field is too long.");
        }
        // An unterminated quote means the text ends inside a cell.
        if (quoted) throw new FormatException("A CSV quoted field is not closed.");
        // Flushes a last row that has no trailing line break; quoteClosed keeps a final empty
        // quoted cell "" from being lost.
        if (cell.Length > 0 || quoteClosed || row.Count > 0) { AddCell(); AddRow(); }
        return rows;
    }
}
