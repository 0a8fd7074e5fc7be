/*
 * Turns photos and rename options into a preview plan without moving any file. Options are checked
 * first, and any problem returns a plan with no rows. Each photo then gets a time according to the
 * sort key and the missing-time policy, and is sorted, numbered and named; photos excluded for
 * lacking a time are appended unchanged. Last, changing rows are checked against Windows naming
 * rules and files on disk, and all rows against each other. Failures are marked on the row and
 * collected as plan errors.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace RenameAndReorder.Core;

public static class RenamePlanner
{
    public static RenamePlan Build(IReadOnlyList<Photo> photos, RenameOptions options)
    {
        var errors = new List<string>();
        if (options.Digits is < 1 or > 10) errors.Add("Digits must be a number from 1 to 10.");
        if (options.Step == 0) errors.Add("Count by cannot be zero, or every image would get the same number.");
        if (options.Style == NumberStyle.Custom && !options.Template.Contains("{n}", StringComparison.Ordinal))
            errors.Add("The custom template needs {n} where the number goes.");
        // A blank base name matters only where the stem uses it: never for SequenceOnly, and for
        // Custom only when the template contains {name}.
        if (string.IsNullOrWhiteSpace(options.BaseName) && options.Style switch
            { NumberStyle.SequenceOnly => false, NumberStyle.Custom => options.Template.Contains("{name}", StringComparison.Ordinal), _ => true })
            errors.Add("Enter a base name for the new filenames.");
        if (errors.Count > 0) return new RenamePlan([], errors);

        bool byName = options.SortKey == "filename";
        bool byCamera = options.GroupByCamera || options.SortKey == "camera";
        string timeKey = options.SortKey == "camera" ? "capture" : options.SortKey;
        // Filename sorting needs no time. Otherwise the chosen key's time is used. Under
        // FileModified a missing time falls back to the stored fileModified time and then the
        // file's last-write time; under other policies it stays null and marks the photo missing.
        PhotoTime? TimeOf(Photo photo) => byName ? null : photo.Times.GetValueOrDefault(timeKey) ??
            (options.MissingTime == MissingTimePolicy.FileModified
                ? photo.Times.GetValueOrDefault("fileModified") ?? new PhotoTime(File.GetLastWriteTime(photo.Path))
                : null);
        var entries = photos.Select(p => (Photo: p, Time: TimeOf(p))).Select(e => (e.Photo, e.Time, Missing: !byName && e.Time is null)).ToList();
        // Photos lacking a time under the Exclude policy are listed in natural filename order,
        // with the path breaking ties.
        var excluded = entries.Where(e => e.Missing && options.MissingTime == MissingTimePolicy.Exclude)
            .OrderBy(e => e.Photo.FileName, NaturalComparer.Instance).ThenBy(e => e.Photo.Path, StringComparer.Ordinal).ToList();
        var ordered = entries.Except(excluded).ToList();
        int direction = options.Descending ? -1 : 1;
        // Missing-time photos sort after dated ones in either direction, because Descending
        // reverses only the time or name step. Camera identity is compared first when grouping.
        // The filename and ordinal path fallbacks give distinct paths a fixed order, since
        // List.Sort is not stable.
        ordered.Sort((a, b) =>
        {
            int result = a.Missing.CompareTo(b.Missing);
            if (result == 0 && byCamera) result = NaturalComparer.Instance.Compare(a.Photo.CameraIdentity, b.Photo.CameraIdentity);
            if (result == 0) result = direction * (byName
                ? NaturalComparer.Instance.Compare(a.Photo.FileName, b.Photo.FileName)
                : Nullable.Compare(a.Time?.SortTicks(options.NormalizeOffsets, options.AssumedOffset),
                    b.Time?.SortTicks(options.NormalizeOffsets, options.AssumedOffset)));
            if (result == 0) result = NaturalComparer.Instance.Compare(a.Photo.FileName, b.Photo.FileName);
            return result != 0 ? result : string.CompareOrdinal(a.Photo.Path, b.Photo.Path);
        });

        var rows = new List<RenameRow>();
        foreach (var (photo, time, missing) in ordered)
        {
            // Numbers follow the row index as Start, Start+Step and so on, zero-padded to Digits.
            // For example, Start 1, Step 10 and Digits 3 give 001, 011, 021.
            string number = (options.Start + options.Step * rows.Count).ToString("D" + options.Digits, CultureInfo.InvariantCulture);
            string stem = options.Style switch
            {
                NumberStyle.Prefix => number + options.Separator + options.BaseName,
                NumberStyle.Parentheses => $"{options.BaseName} ({number})",
                NumberStyle.SequenceOnly => number,
                NumberStyle.Custom => options.Template.Replace("{name}", options.BaseName).Replace("{n}", number),
                _ => options.BaseName + options.Separator + number
            };
            rows.Add(new RenameRow
            {
                Photo = photo, Position = rows.Count + 1, Missing = missing, TimeText = time?.ToString() ?? "—",
                TargetPath = Path.Combine(photo.Folder ?? "", Sanitize(stem) + photo.Extension)
            });
        }
        // Excluded photos keep their own path as target and take the positions after the numbered
        // rows.
        foreach (var (photo, _, _) in excluded)
            rows.Add(new RenameRow { Photo = photo, Position = rows.Count + 1, TargetPath = photo.Path, Excluded = true, Status = "Left unchanged: no date" });

        void Fail(RenameRow row, string message)
        {
            row.HasError = true;
            row.Status = message;
            if (!errors.Contains(message)) errors.Add(message);
        }
        // A target equal to another changing photo's current path is allowed, since that file
        // moves away during the rename. Case is ignored, as Windows does.
        var batch = rows.Where(r => r.Changes).Select(r => r.Photo.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.Where(r => r.Changes))
        {
            if (ValidateName(row.NewName) is { } problem) Fail(row, $"{problem}: {row.NewName}");
            else if ((File.Exists(row.TargetPath) || Directory.Exists(row.TargetPath)) && !batch.Contains(row.TargetPath))
                Fail(row, "A file outside this batch already has this name: " + row.NewName);
        }
        // This check covers all rows, so a new name equal to an unchanged or excluded photo's path
        // is caught, and every row in a clashing group is marked.
        foreach (var same in rows.GroupBy(r => r.TargetPath, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            foreach (var row in same) Fail(row, "Two images would get the same name: " + Path.GetFileName(same.Key));
        return new RenamePlan(rows, errors);
    }

    /// <summary>
    /// Returns the first problem found, or null. Device names are tested on the part before the
    /// first dot with trailing spaces and dots removed, so "nul .jpg" is rejected.
    /// </summary>
    public static string? ValidateName(string name)
    {
        if (name.Length > 255) return "The new filename exceeds 255 characters";
        if (name.Length == 0 || name.EndsWith(' ') || name.EndsWith('.')) return "A filename cannot end with a space or dot";
        if (name.Any(c => c < 32 || "<>:\"/\\|?*".Contains(c))) return "The name contains a character Windows does not allow";
        if (Regex.IsMatch(name.Split('.')[0].TrimEnd(' ', '.'), @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])$", RegexOptions.IgnoreCase))
            return "That filename is reserved by Windows";
        return null;
    }

    /// <summary>
    /// Replaces each forbidden or control character with a hyphen, then trims surrounding
    /// whitespace and trailing dots.
    /// </summary>
    private static string Sanitize(string value) => Regex.Replace(value, @"[<>:""/\\|?*\x00-\x1F]", "-").Trim().TrimEnd('.');
}
