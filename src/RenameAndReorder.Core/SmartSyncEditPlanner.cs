/*
 * Turns per-camera clock corrections in seconds into metadata edits that set each chosen time
 * field on each affected photo to its shifted value. Inputs are checked first. Each photo is then
 * mapped to its camera by path, shifted by the rounded tick amount and collected into a file edit
 * plan, with per-camera counts feeding the returned summary.
 */
namespace RenameAndReorder.Core;

public static class SmartSyncEditPlanner
{
    /// <summary>
    /// Builds time-only edits from a completed optimiser result. The selected
    /// reference camera keeps its capture clock; every non-zero adjustment
    /// moves every selected supported time on its selected photos.
    /// The chosen value may be zero, which is still an explicit result.
    /// </summary>
    public static SyncPlan Build(
        IReadOnlyList<PhotoAsset> photos,
        IReadOnlyDictionary<string, string> cameraIdByPath,
        IReadOnlyDictionary<string, double> correctionsByCamera,
        string referenceCameraId,
        IReadOnlyList<string> fields)
    {
        if (string.IsNullOrWhiteSpace(referenceCameraId))
            throw new ArgumentException("Choose the main clock before planning adjustments.");
        if (fields.Count == 0 || fields.Any(f => !CameraSyncPlanner.TimeFields.Contains(f)))
            throw new ArgumentException("Select supported photo timestamps to update.");
        if (correctionsByCamera.Any(c => !double.IsFinite(c.Value)))
            throw new ArgumentException("Every clock adjustment must be finite.");
        // A missing entry for the reference is allowed; only a non-zero one is rejected.
        if (correctionsByCamera.TryGetValue(referenceCameraId, out double reference) && reference != 0)
            throw new ArgumentException("The main camera clock must keep its recorded timestamps.");

        // Paths match ignoring case, so two input paths differing only in case make this copy
        // throw.
        var byPath = new Dictionary<string, string>(cameraIdByPath, StringComparer.OrdinalIgnoreCase);
        var edits = new List<FileEditPlan>();
        var counts = new Dictionary<string, int>(StringComparer.Ordinal);
        var missing = 0;
        foreach (var photo in photos)
        {
            // Photos with no camera, on the reference camera, or with a missing or zero correction
            // get no edit.
            if (!byPath.TryGetValue(photo.Path, out var camera) || camera == referenceCameraId ||
                !correctionsByCamera.TryGetValue(camera, out var correction) || correction == 0)
                continue;
            long ticks;
            // Seconds become whole ticks with halves rounded away from zero: -0.00000015 s is -1.5
            // ticks and becomes -2. A value too large for decimal or long throws
            // OverflowException, reported as a range error.
            try { ticks = decimal.ToInt64(decimal.Round((decimal)correction * TimeSpan.TicksPerSecond, 0, MidpointRounding.AwayFromZero)); }
            catch (OverflowException) { throw new ArgumentException("A camera adjustment is outside the supported date range."); }
            var values = new List<MetadataEdit>();
            // Repeated field names are applied once, and a field the photo has no time for is
            // skipped.
            foreach (var field in fields.Distinct(StringComparer.Ordinal))
            {
                var time = CameraSyncPlanner.GetTime(photo, field);
                if (time is null) continue;
                PhotoTime moved;
                // Only the local time shifts; the with expression copies the rest of the value
                // unchanged.
                try { moved = time with { Local = time.Local.AddTicks(ticks) }; }
                catch (ArgumentOutOfRangeException)
                { throw new ArgumentException($"The adjustment moves {photo.FileName} outside the supported date range."); }
                values.Add(new MetadataEdit(field, EditMode.Set, CameraSyncPlanner.ExifDate(moved)));
            }
            // A photo that should move but has none of the chosen times is counted as missing and
            // not edited.
            if (values.Count == 0) { missing++; continue; }
            edits.Add(new FileEditPlan(photo.Path, values));
            counts[camera] = counts.GetValueOrDefault(camera) + 1;
        }
        // Every supplied correction is reported, including zero ones and the reference, with the
        // number of files edited for it, zero when none.
        var corrections = correctionsByCamera.Select(c => new SyncCorrection(
            c.Key, counts.GetValueOrDefault(c.Key), c.Value, null, c.Value, c.Value)).ToArray();
        return new SyncPlan(edits, corrections, missing,
        [
            "These are the adjustments you chose. Review the exact metadata changes before applying them."
        ]);
    }
}
