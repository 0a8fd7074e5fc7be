/*
 * Builds a plan that moves the selected timestamp tags of each camera group onto the reference
 * group's clock. Each group's anchor photos match the reference anchors in real time: the first
 * gap gives a fixed offset and, with drift on, the second pair gives a rate. Each photo's shift is
 * applied to every selected tag found through GetTime and written back by ExifDate, and the file
 * edits, per-group summaries and warnings are returned together in one SyncPlan.
 */
namespace RenameAndReorder.Core;

/// <summary>Plans corrections so grouped cameras share one common timeline.</summary>
public static class CameraSyncPlanner
{
    /// <summary>
    /// These are the only tags Build accepts in fields; GetTime falls back to a plain EXIF tag when
    /// a composite value is absent.
    /// </summary>
    public static readonly string[] TimeFields =
        ["Composite:SubSecDateTimeOriginal", "Composite:SubSecCreateDate", "Composite:SubSecModifyDate"];

    public static SyncPlan Build(
        IReadOnlyList<PhotoAsset> photos,
        IReadOnlyList<CameraCalibration> cameras,
        string referenceCamera,
        IReadOnlyList<string> fields,
        bool drift,
        bool useOffsets)
    {
        if (cameras.Select(c => c.CameraId).Distinct().Count() != cameras.Count)
            throw new ArgumentException("Camera groups must have distinct names.");
        if (cameras.Count < 2) throw new ArgumentException("At least two camera groups are needed.");
        var reference = cameras.SingleOrDefault(c => c.CameraId == referenceCamera) ??
                        throw new ArgumentException("Choose a reference camera.");
        if (fields.Count == 0) throw new ArgumentException("Select at least one timestamp to update.");
        if (fields.Any(f => !TimeFields.Contains(f))) throw new ArgumentException("Unsupported synchronization field.");

        // Converts a capture time to comparable ticks, as UTC when useOffsets is set and as
        // recorded local time otherwise; it throws rather than guess when the time or a required
        // offset is missing.
        long UtcTicks(PhotoAsset photo)
        {
            var capture = photo.Capture ?? throw new ArgumentException($"{photo.FileName} has no capture time. Choose another reference image.");
            if (useOffsets && capture.Offset is null)
                throw new ArgumentException($"{photo.FileName} has no UTC offset. Use recorded camera times or set the missing offsets first.");
            return capture.SortTicks(useOffsets, TimeSpan.Zero);
        }

        long anchorA = UtcTicks(reference.First);
        long anchorB = 0;
        if (drift)
        {
            if (reference.Second is null) throw new ArgumentException("Choose a second moment for the reference camera.");
            anchorB = UtcTicks(reference.Second);
            if (anchorB <= anchorA) throw new ArgumentException("The second reference moment must be later than the first.");
        }

        var edits = new List<FileEditPlan>();
        var corrections = new List<SyncCorrection>();
        var warnings = new List<string>();
        int missing = 0;
        foreach (var camera in cameras)
        {
            // Each anchor must come from the group it calibrates, otherwise the offset would
            // compare two different clocks.
            if (camera.First.CameraId != camera.CameraId || camera.Second is { } second && second.CameraId != camera.CameraId)
                throw new ArgumentException("An anchor image does not belong to its camera group.");

            long cameraA = UtcTicks(camera.First);
            decimal rate = 1;
            if (drift)
            {
                if (camera.Second is null) throw new ArgumentException($"Choose a second moment for {camera.CameraId}.");
                long cameraB = UtcTicks(camera.Second);
                if (cameraB <= cameraA) throw new ArgumentException($"The second moment for {camera.CameraId} must be later than the first.");
                // The rate maps elapsed camera time to elapsed reference time: reference anchors
                // 1000 s apart against camera anchors 999 s apart give about 1.001.
                rate = (decimal)(anchorB - anchorA) / (cameraB - cameraA);
                if (Math.Abs(rate - 1) > .01m)
                    warnings.Add($"{camera.CameraId}: more than 1% clock drift. Recheck the two matching moments.");
            }

            // This is the offset at the first anchor in seconds, and it is the whole correction
            // when drift is off because the rate stays 1.
            double offsetSeconds = (anchorA - cameraA) / (double)TimeSpan.TicksPerSecond;
            var corrected = new List<double>();
            int changedFiles = 0;
            foreach (var photo in photos.Where(p => p.CameraId == camera.CameraId))
            {
                if (photo.Capture is null) { missing++; continue; }
                long raw = UtcTicks(photo);
                // The shift grows linearly from the camera's first anchor: with a 10 s anchor gap,
                // a rate of 1.001 and a photo taken 1000 s after that anchor, delta is 10 + 1000 ×
                // 0.001 = 11 s, rounded to whole ticks.
                long delta = decimal.ToInt64(decimal.Round(
                    (anchorA - cameraA) + (raw - cameraA) * (rate - 1)));
                corrected.Add(delta / (double)TimeSpan.TicksPerSecond);
                // Shifts are still recorded for the summary, but the reference group and photos
                // needing no change produce no edits.
                if (camera.CameraId == referenceCamera || delta == 0) continue;

                var changes = new List<MetadataEdit>();
                foreach (string key in fields)
                {
                    var original = GetTime(photo, key);
                    if (original is null) continue;
                    // Only the wall-clock part moves, and any stored offset is kept, so the
                    // written tag keeps its zone suffix.
                    var moved = original with { Local = original.Local.AddTicks(delta) };
                    changes.Add(new MetadataEdit(key, EditMode.Set, ExifDate(moved)));
                }
                if (changes.Count == 0) missing++; else { edits.Add(new FileEditPlan(photo.Path, changes)); changedFiles++; }
            }

            // Drift is reported in parts per million, so a rate of 1.001 gives 1000; a group with
            // no dated photos falls back to the anchor offset for its range.
            corrections.Add(new SyncCorrection(camera.CameraId,
                changedFiles,
                offsetSeconds, drift ? (double)((rate - 1) * 1_000_000) : null,
                corrected.Count > 0 ? corrected.Min() : offsetSeconds,
                corrected.Count > 0 ? corrected.Max() : offsetSeconds));

        }

        // Photos with no serial and no manual group assignment add a warning to check the
        // grouping.
        if (photos.Any(p => p.Serial.Length == 0 && p.ManualCameraId is null))
            warnings.Add("Some cameras have no serial number. Confirm that same-model bodies have been separated correctly.");
        warnings.Add("Corrections are estimates from your chosen moments. Subject motion and shutter timing affect their accuracy.");
        return new SyncPlan(edits, corrections, missing, warnings);
    }

    /// <summary>
    /// Prefers the composite value with sub-seconds and falls back to the matching plain EXIF tag;
    /// any other key yields null.
    /// </summary>
    public static PhotoTime? GetTime(PhotoAsset photo, string key) => photo.Time(key) ?? key switch
    {
        "Composite:SubSecDateTimeOriginal" => photo.Time("ExifIFD:DateTimeOriginal"),
        "Composite:SubSecCreateDate" => photo.Time("ExifIFD:CreateDate"),
        "Composite:SubSecModifyDate" => photo.Time("IFD0:ModifyDate"),
        _ => null
    };

    /// <summary>
    /// Sub-seconds and the zone are written only when present: 0.25 s is 2,500,000 ticks, padded to
    /// "2500000" and trimmed to ".25", and an offset of −5:30 appends "-05:30".
    /// </summary>
    public static string ExifDate(PhotoTime stamp)
    {
        var value = stamp.Local.ToString("yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        var fraction = stamp.Local.Ticks % TimeSpan.TicksPerSecond;
        if (fraction > 0) value += "." + fraction.ToString("D7", System.Globalization.CultureInfo.InvariantCulture).TrimEnd('0');
        if (stamp.Offset is { } offset)
            value += $"{(offset < TimeSpan.Zero ? "-" : "+")}{offset.Duration():hh\\:mm}";
        return value;
    }
}

/// <summary>Two photos of one camera group taken at matching moments; the second is needed only for drift.</summary>
public sealed record CameraCalibration(string CameraId, PhotoAsset First, PhotoAsset? Second = null);

/// <summary>
/// DriftPpm is null when drift is off, and the minimum and maximum span the shifts computed for
/// that group's photos.
/// </summary>
public sealed record SyncCorrection(string CameraId, int ChangedFiles, double OffsetSeconds, double? DriftPpm, double MinimumShiftSeconds, double MaximumShiftSeconds);

/// <summary>
/// Skipped counts photos that lack a capture time or hold none of the selected tags.
/// </summary>
public sealed record SyncPlan(IReadOnlyList<FileEditPlan> Files, IReadOnlyList<SyncCorrection> Corrections, int Skipped, IReadOnlyList<string> Warnings);
