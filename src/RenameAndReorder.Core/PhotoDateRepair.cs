/*
 * Plans EXIF timestamp rewrites for a batch of photos but writes nothing itself. Build validates
 * DateRepairOptions, then sorts the photos by filename and then path. For each photo it picks a
 * source time according to the mode and turns it into one Set edit per requested field. It returns
 * these as FileEditPlan entries, together with a readable reason for each photo it skipped.
 * FromFilename supplies the source time when times are recovered from names, and PhotoTime carries
 * a local time with an optional UTC offset.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenameAndReorder.Core;

public sealed record PhotoTime(
    DateTime Local, TimeSpan? Offset = null
)
{
    /// <summary>
    /// Returns a tick count for ordering. Without normalization the wall-clock ticks are used as
    /// they are. With it, the stored offset, or assumedOffset when none is stored, is subtracted to
    /// approximate UTC, so 14:00 at +02:00 sorts as 12:00 and ties with 12:00 at +00:00.
    /// </summary>
    public long SortTicks(bool normalize, TimeSpan assumedOffset)
    {
        if (!normalize) return Local.Ticks;
        return Local.Ticks - (Offset ?? assumedOffset).Ticks;
    }
    public override string ToString()
    {
        var value = Local.ToString(
            "yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        // The sign is written separately and the size via Duration(), because the hh custom format
        // does not print a sign; an offset of -05:30 prints as "-05:30". Without an offset only
        // the local part is shown.
        return Offset is { } offset
            ? $"{value} {(offset < TimeSpan.Zero ? "-" : "+")}" +
              $"{offset.Duration():hh\\:mm}"
            : value;
    }
}

public sealed class Photo
{
    public required string Path { get; init; }
    public string FileName => System.IO.Path.GetFileName(Path);
    public string? Folder => System.IO.Path.GetDirectoryName(Path);
    public string Extension => System.IO.Path.GetExtension(Path);
    public string Camera { get; set; } = "Unknown camera";
    public string? ManualCameraId { get; set; }
    /// <summary>
    /// A manual identity replaces everything. Otherwise the camera name gets " · " and the serial
    /// appended, but only when the serial is not blank.
    /// </summary>
    public string CameraIdentity =>
        ManualCameraId ??
        Camera + (string.IsNullOrWhiteSpace(Serial) ? "" : " · " + Serial);
    public string Serial { get; set; } = "";
    public string Warning { get; set; } = "";
    public Dictionary<string, PhotoTime> Times { get; } = [];
    public List<MetadataValue> Metadata { get; } = [];
}

public sealed record MetadataValue(
    string Group, string Tag, string Value);

public sealed record SortField(string Key, string Label)
{
    /// <summary>
    /// Key identifies the sort choice, and ToString returns Label for display.
    /// </summary>
    public static readonly SortField[] Standard =
    [
        new("capture", "Capture time · EXIF original"),
        new("digitized", "Digitized time · EXIF"),
        new("modified", "Image modified time · EXIF"),
        new("gps", "GPS date & time · UTC"),
        new("fileCreated", "File created time"),
        new("fileModified", "File modified time"),
        new("filename", "Original filename"),
        new("camera", "Camera, then capture time")
    ];
    public override string ToString() => Label;
}

/// <summary>
/// Build checks Start only for CalendarDate and Sequence, and SourceField only for CopyField, but
/// it checks IntervalSeconds for every mode.
/// </summary>
public sealed record DateRepairOptions(
    DateRepairMode Mode,
    IReadOnlyList<string> Fields,
    bool MissingOnly = true,
    PhotoTime? Start = null,
    decimal IntervalSeconds = 1,
    string SourceField = "Composite:SubSecDateTimeOriginal");

public sealed record DateRepairResult(
    IReadOnlyList<FileEditPlan> Files,
    IReadOnlyList<string> Skipped);

public static class PhotoDateRepair
{
    /// <summary>
    /// Accepts either 14 contiguous digits with an optional _ or - between date and time, or a
    /// dashed date followed by a time split by -, : or ., never joined to neighbouring digits. Each
    /// match is reduced to its digits and parsed as yyyyMMddHHmmss, so impossible calendar values
    /// are dropped.
    /// </summary>
    public static PhotoTime? FromFilename(string filename)
    {
        var values = Regex.Matches(
            Path.GetFileNameWithoutExtension(filename),
            @"(?<!\d)(?:\d{8}[_-]?\d{6}|\d{4}-\d{2}-\d{2}[_ T-]" +
            @"\d{2}[-:.]\d{2}[-:.]\d{2})(?!\d)",
            RegexOptions.CultureInvariant,
            TimeSpan.FromSeconds(1));
        var parsed = new List<DateTime>();
        foreach (Match value in values)
        {
            var digits = new string(value.Value.Where(char.IsAsciiDigit).ToArray());
            if (DateTime.TryParseExact(
                digits, "yyyyMMddHHmmss",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
            {
                parsed.Add(date);
            }
        }
        // Returns a time only when every valid match agrees. No match, or two different timestamps
        // in one name, gives null, while the same timestamp repeated is accepted. The result
        // carries no offset.
        return parsed.Distinct().Count() == 1
            ? new PhotoTime(parsed[0])
            : null;
    }

    public static DateRepairResult Build(
        IReadOnlyList<PhotoAsset> photos, DateRepairOptions options)
    {
        // Every target field must be one of CameraSyncPlanner.TimeFields, and an empty list is
        // rejected as well.
        if (options.Fields.Count == 0 ||
            options.Fields.Any(
                f => !CameraSyncPlanner.TimeFields.Contains(f)))
        {
            throw new ArgumentException(
                "Choose at least one capture, digitized, or modified " +
                "timestamp.");
        }
        if (!Enum.IsDefined(options.Mode))
            throw new ArgumentException(
                "Choose a supported date repair operation.");
        // The or pattern binds tighter than &&, so this reads as (CalendarDate or Sequence) with
        // Start missing.
        if (options.Mode is DateRepairMode.CalendarDate
            or DateRepairMode.Sequence && options.Start is null)
        {
            throw new ArgumentException(
                "Enter the new date or starting timestamp.");
        }
        if (options.Mode == DateRepairMode.CopyField &&
            FieldCatalog.Find(options.SourceField)?.IsTime != true)
        {
            throw new ArgumentException(
                "Choose a supported source timestamp.");
        }
        // The upper bound is 365 days expressed in seconds.
        if (options.IntervalSeconds is < 0 or > 31_536_000)
        {
            throw new ArgumentException(
                "The sequence interval must be from zero to one year in " +
                "seconds.");
        }
        var files = new List<FileEditPlan>();
        var skipped = new List<string>();
        // The order is case-insensitive by filename, with the path breaking ties for identical
        // names in different folders. It fixes each photo's index, which sets its Sequence
        // spacing.
        var ordered = photos
            .OrderBy(p => p.FileName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(p => p.Path, StringComparer.OrdinalIgnoreCase)
            .ToArray();
        for (var index = 0; index < ordered.Length; index++)
        {
            var photo = ordered[index];
            var edits = new List<MetadataEdit>();
            // Any mode not listed here, including CalendarDate and Sequence, uses the shared Start
            // time.
            var source = options.Mode switch
            {
                DateRepairMode.Filename =>
                    FromFilename(photo.FileName),
                DateRepairMode.FileCreated =>
                    photo.Time("System:FileCreateDate"),
                DateRepairMode.FileModified =>
                    photo.Time("System:FileModifyDate"),
                DateRepairMode.CopyField =>
                    CameraSyncPlanner.GetTime(photo, options.SourceField),
                _ => options.Start
            };
            if (source is null)
            {
                skipped.Add($"{photo.FileName} · source timestamp is missing" +
                            " or ambiguous");
                continue;
            }
            // Duplicate field names are collapsed so each field is edited once. With MissingOnly
            // set, fields that already hold a value are left alone.
            foreach (var field in options.Fields.Distinct())
            {
                var current = CameraSyncPlanner.GetTime(photo, field);
                if (options.MissingOnly && current is not null) continue;
                PhotoTime? time;
                if (options.Mode == DateRepairMode.CalendarDate)
                {
                    // Only the date comes from Start, and the existing time of day and offset are
                    // kept. A field with no current time has nothing to preserve, so it is
                    // skipped.
                    if (current is null) continue;
                    time = current with
                    {
                        Local = source.Local.Date +
                                current.Local.TimeOfDay
                    };
                }
                else if (options.Mode == DateRepairMode.Sequence)
                {
                    // The shift grows with the photo's sorted position. With a 1.5-second interval
                    // the third photo (index 2) gets 1.5 × 2 × 10,000,000 = 30,000,000 ticks,
                    // three seconds after Start. Rounding to whole ticks absorbs fractional
                    // intervals.
                    var ticks = (long)decimal.Round(
                        options.IntervalSeconds *
                        index * TimeSpan.TicksPerSecond);
                    // The source offset wins, and when it has none the field's existing offset is
                    // kept rather than dropped.
                    time = source with
                    {
                        Local = source.Local.AddTicks(ticks),
                        Offset = source.Offset ?? current?.Offset
                    };
                }
                else
                {
                    time = source with
                    {
                        Offset = source.Offset ?? current?.Offset
                    };
                }
                edits.Add(new MetadataEdit(field, EditMode.Set,
                    CameraSyncPlanner.ExifDate(time)));
            }
            // A photo with no edits is reported as skipped instead of producing an empty plan.
            if (edits.Count > 0)
                files.Add(new FileEditPlan(photo.Path, edits));
            else skipped.Add($"{photo.FileName} · existing timestamps kept," +
                             " or no existing time to preserve");
        }
        return new DateRepairResult(files, skipped);
    }
}
