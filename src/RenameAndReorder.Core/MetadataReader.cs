/*
 * Builds a Photo from one image file: file-system times, camera name and serial, a dictionary of
 * candidate timestamps keyed by source, and a flat list of every metadata tag. Read first seeds
 * the file creation and modification times, then lets MetadataExtractor parse the file. AddExif
 * fills "capture", "digitized" and "modified" from EXIF, folding in sub-second and offset tags.
 * Any other tag whose name mentions date or time is stored under a "tag:" key when TryParse
 * accepts its text. Any exception other than OutOfMemoryException during parsing becomes a Warning
 * on the photo, so the caller still receives the file times.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MetadataExtractor;
using MetadataExtractor.Formats.Exif;
using MetadataExtractor.Formats.Xmp;

namespace RenameAndReorder.Core;

public sealed class MetadataReader
{
    /// <summary>
    /// The set ignores case, so ".JPG" matches ".jpg".
    /// </summary>
    public static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",".jpeg",".jpe",".jfif",".tif",".tiff",".png",".webp",".heic",".heif",
        ".avif",".bmp",".gif",".dng",
        ".cr2",".cr3",".crw",".nef",".nrw",".arw",".sr2",".srf",".orf",".rw2",
        ".raf",".pef",".srw",".rwl",".3fr",".gpr",".kdc",".psd"
    };

    public Photo Read(string path)
    {
        var file = new FileInfo(Path.GetFullPath(path));
        // Only a missing file throws; metadata errors are turned into a warning further down.
        if (!file.Exists) throw new FileNotFoundException("The selected file no longer exists.", path);
        var photo = new Photo { Path = file.FullName };
        photo.Times["fileCreated"] = FromFileTime(file.CreationTimeUtc);
        photo.Times["fileModified"] = FromFileTime(file.LastWriteTimeUtc);
        try
        {
            var directories = ImageMetadataReader.ReadMetadata(path);
            var ifd0 = directories.OfType<ExifIfd0Directory>().FirstOrDefault();
            var sub = directories.OfType<ExifSubIfdDirectory>().FirstOrDefault();
            string make = ifd0?.GetString(ExifDirectoryBase.TagMake)?.Trim() ?? "";
            string model = ifd0?.GetString(ExifDirectoryBase.TagModel)?.Trim() ?? "";
            // Make "Canon" with model "Canon EOS R5" gives "Canon EOS R5", make "NIKON" with model
            // "D850" gives "NIKON D850", and an empty model falls back to the make alone.
            photo.Camera = string.IsNullOrWhiteSpace(model) ? make :
                model.StartsWith(make, StringComparison.OrdinalIgnoreCase) ? model : $"{make} {model}".Trim();
            if (string.IsNullOrWhiteSpace(photo.Camera)) photo.Camera = "Unknown camera";
            photo.Serial = sub?.GetString(ExifDirectoryBase.TagBodySerialNumber)?.Trim() ?? "";
            AddExif(photo, sub, "capture", ExifDirectoryBase.TagDateTimeOriginal, ExifDirectoryBase.TagSubsecondTimeOriginal, ExifDirectoryBase.TagTimeZoneOriginal);
            AddExif(photo, sub, "digitized", ExifDirectoryBase.TagDateTimeDigitized, ExifDirectoryBase.TagSubsecondTimeDigitized, ExifDirectoryBase.TagTimeZoneDigitized);
            // The modified date lives in IFD0, but its sub-second and offset tags are looked up in
            // the SubIFD passed as the auxiliary directory.
            AddExif(photo, ifd0, "modified", ExifDirectoryBase.TagDateTime, ExifDirectoryBase.TagSubsecondTime, ExifDirectoryBase.TagTimeZone, sub);
            // The GPS date is stored with a zero offset, treating it as UTC.
            if (directories.OfType<GpsDirectory>().FirstOrDefault()?.TryGetGpsDate(out var gps) == true)
                photo.Times["gps"] = new(DateTime.SpecifyKind(gps, DateTimeKind.Unspecified), TimeSpan.Zero);
            foreach (var directory in directories)
            {
                foreach (var tag in directory.Tags)
                {
                    string value;
                    // Reading a description can throw for malformed tags; the placeholder keeps
                    // that one tag from aborting the whole read.
                    try { value = tag.Description ?? directory.GetString(tag.Type) ?? ""; }
                    catch { value = "Unreadable value"; }
                    photo.Metadata.Add(new(directory.Name, tag.Name, value));
                    // Thumbnail dates are ignored. TryAdd keeps the first tag seen for a key, and
                    // the "tag:" prefix keeps these keys from overwriting capture, digitized or
                    // modified.
                    if (directory is not ExifThumbnailDirectory && Regex.IsMatch(tag.Name, "date|time", RegexOptions.IgnoreCase) && TryParse(directory.GetString(tag.Type), out var t))
                        photo.Times.TryAdd($"tag:{directory.Name} / {tag.Name}", t);
                }
                if (directory is XmpDirectory xmp)
                    foreach (var item in xmp.GetXmpProperties())
                    {
                        photo.Metadata.Add(new("XMP", item.Key, item.Value));
                        if (Regex.IsMatch(item.Key, "date|time", RegexOptions.IgnoreCase) && TryParse(item.Value, out var t))
                            photo.Times.TryAdd($"tag:XMP / {item.Key}", t);
                    }
            }
            // The warning is set only when no capture time was found and parsing did not throw.
            if (!photo.Times.ContainsKey("capture")) photo.Warning = "No EXIF capture time";
        }
        catch (Exception exception) when (exception is not OutOfMemoryException) { photo.Warning = "Metadata could not be fully read: " + exception.Message; }
        return photo;
    }

    /// <summary>
    /// The offset is taken from the local zone at that instant, so a summer timestamp gets the
    /// summer offset.
    /// </summary>
    static PhotoTime FromFileTime(DateTime utc) => new(DateTime.SpecifyKind(utc.ToLocalTime(), DateTimeKind.Unspecified), TimeZoneInfo.Local.GetUtcOffset(utc));

    static void AddExif(Photo photo, MetadataExtractor.Directory? directory, string key, int dateTag, int subTag, int offsetTag, MetadataExtractor.Directory? auxiliary = null)
    {
        // Nothing is added when the date tag is missing or unparseable, even if sub-second or
        // offset tags exist.
        if (directory is null || !TryParse(directory.GetString(dateTag), out var value)) return;
        string? sub = (auxiliary ?? directory).GetString(subTag)?.Trim();
        if (sub is not null && Regex.IsMatch(sub, @"^\d+$"))
            value = value with { Local = value.Local.AddTicks(long.Parse(sub.PadRight(7, '0')[..7], CultureInfo.InvariantCulture)) };
        string? zone = (auxiliary ?? directory).GetString(offsetTag)?.Trim();
        // The offset must look like "+hh:mm" or "-hh:mm" with a magnitude of at most 14 hours;
        // "-05:00" gives minus five hours, while "+15:00" is ignored.
        if (zone is not null && Regex.IsMatch(zone, @"^[+-]\d{2}:\d{2}$")
            && TimeSpan.TryParseExact(zone[1..], @"hh\:mm", CultureInfo.InvariantCulture, out var offset) && offset <= TimeSpan.FromHours(14))
            value = value with { Offset = zone[0] == '-' ? -offset : offset };
        photo.Times[key] = value;
    }

    public static bool TryParse(string? text, out PhotoTime? value)
    {
        value = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Trailing NUL padding, common in EXIF strings, is stripped before matching.
        text = text.Trim().TrimEnd('\0');
        // Only the leading date and time must match; a fraction or offset may follow.
        if (!Regex.IsMatch(text, @"^\d{4}[:-]\d{2}[:-]\d{2}[ T]\d{2}:\d{2}:\d{2}")) return false;
        // EXIF colon dates are rewritten for parsing, so "2021:06:05 14:30:00" becomes "2021-06-05
        // 14:30:00".
        if (text.Length >= 10 && text[4] == ':') text = text[..4] + "-" + text.Substring(5, 2) + "-" + text[8..];
        if (Regex.IsMatch(text, "(?:Z|[+-]\\d{2}:?\\d{2})$", RegexOptions.IgnoreCase))
        {
            if (!DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var moment)) return false;
            // moment.DateTime is the clock time at the parsed offset, so the offset is kept
            // alongside it rather than converted away.
            value = new(moment.DateTime, moment.Offset);
        }
        else
        {
            if (!DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var naive)) return false;
            // A null offset marks the time zone as unknown.
            value = new(DateTime.SpecifyKind(naive, DateTimeKind.Unspecified), null);
        }
        return true;
    }
}
