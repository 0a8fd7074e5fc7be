using System.Globalization;

namespace RenameAndReorder.Core;

/// <summary>A geographic fix in decimal degrees; altitude is optional and is metres above sea level.</summary>
public sealed record GeoPosition(double Latitude, double Longitude, double? Altitude = null)
{
    /// <summary>
    /// Rejects non-finite coordinates and values outside the conventional WGS-84 ranges: a latitude needs
    /// −90…90, longitude −180…180, and altitude is a finite metre value from −12,000 to 100,000.
    /// </summary>
    public void Validate()
    {
        if (!double.IsFinite(Latitude) || Latitude is < -90 or > 90
            || !double.IsFinite(Longitude) || Longitude is < -180 or > 180)
            throw new ArgumentException("Enter latitude from −90 to 90 and longitude from −180 to 180, in decimal degrees.");
        if (Altitude is { } altitude && (!double.IsFinite(altitude) || altitude is < -12000 or > 100000))
            throw new ArgumentException("Altitude must be a finite number of metres from −12,000 to 100,000.");
    }

    /// <summary>
    /// The photo's embedded position, if any — decimal degrees from the composite GPS tags, falling back to
    /// the EXIF GPS group and then the XMP-exif mirror. Returns null when the file carries no usable fix.
    /// </summary>
    public static GeoPosition? FromPhoto(PhotoAsset photo)
    {
        // A null latitude or longitude fails these patterns, so a missing or unparsable tag makes
        // the whole pair unusable.
        static bool ValidPair(double? latitude, double? longitude) =>
            latitude is >= -90 and <= 90 && longitude is >= -180 and <= 180;

        // Composite values are taken with their sign as given. The EXIF group is tried only when
        // the composite pair is missing or out of range.
        var latitude = Number(photo.Get("Composite:GPSLatitude"));
        var longitude = Number(photo.Get("Composite:GPSLongitude"));
        if (!ValidPair(latitude, longitude))
        {
            latitude = Number(photo.Get("GPS:GPSLatitude"));
            longitude = Number(photo.Get("GPS:GPSLongitude"));
            var latitudeRef = photo.Get("GPS:GPSLatitudeRef").Trim().ToUpperInvariant();
            var longitudeRef = photo.Get("GPS:GPSLongitudeRef").Trim().ToUpperInvariant();
            // The EXIF pair is used only when both reference letters are present. Otherwise the
            // XMP mirror is tried next, even if the EXIF numbers were valid.
            if (ValidPair(latitude, longitude) && latitudeRef is "N" or "S" && longitudeRef is "E" or "W")
            {
                // The magnitude is kept and the sign comes from the reference letter. For example,
                // 33.5 or −33.5 with "S" both give −33.5.
                latitude = Math.Abs(latitude!.Value) * (latitudeRef == "S" ? -1 : 1);
                longitude = Math.Abs(longitude!.Value) * (longitudeRef == "W" ? -1 : 1);
            }
            else
            {
                // XMP values are used as signed decimal degrees, without any reference letters.
                latitude = Number(photo.Get("XMP-exif:GPSLatitude"));
                longitude = Number(photo.Get("XMP-exif:GPSLongitude"));
                if (!ValidPair(latitude, longitude)) return null;
            }
        }

        // Altitude is tried from Composite, then GPS, then XMP. Each source in the chain is used
        // only if the one before gave nothing.
        var altitude = Number(photo.Get("Composite:GPSAltitude"))
            ?? SignedAltitude("GPS", photo)
            ?? SignedAltitude("XMP-exif", photo);
        // An out-of-range altitude is dropped, and the horizontal fix is kept.
        if (altitude is < -12000 or > 100000) altitude = null;
        // Both values are non-null here, because every path that reaches this line passed
        // ValidPair.
        return new GeoPosition(latitude!.Value, longitude!.Value, altitude);
    }

    /// <summary>
    /// The MetadataEdit for each value of fix. Altitude is reference sign plus absolute height (the form
    /// ExifTool writes: 0 above sea level, 1 below). The XMP mirror is written only where the photo already
    /// carries the matching XMP-exif tags.
    /// </summary>
    public IReadOnlyList<MetadataEdit> Edits(PhotoAsset? photo = null)
    {
        // Invariant, with up to nine decimals and no exponent. For example, 12.3456789012 gives
        // "12.345678901" and 5 gives "5".
        static string N(double n) => n.ToString("0.#########", CultureInfo.InvariantCulture);
        // Validation runs before any edit is built, so an out-of-range fix produces no edits at
        // all.
        Validate();
        var edits = new List<MetadataEdit>
        {
            new("GPS:GPSLatitude", EditMode.Set, N(Math.Abs(Latitude))),
            new("GPS:GPSLatitudeRef", EditMode.Set, Latitude < 0 ? "S" : "N"),
            new("GPS:GPSLongitude", EditMode.Set, N(Math.Abs(Longitude))),
            new("GPS:GPSLongitudeRef", EditMode.Set, Longitude < 0 ? "W" : "E"),
            new("GPS:GPSMapDatum", EditMode.Set, "WGS-84")
        };
        if (Altitude is { } altitude)
        {
            edits.Add(new("GPS:GPSAltitude", EditMode.Set, N(Math.Abs(altitude))));
            edits.Add(new("GPS:GPSAltitudeRef", EditMode.Set, altitude < 0 ? "1" : "0"));
        }
        // The XMP pair is written signed, and only if either XMP coordinate tag already exists.
        if (photo is not null && new[] { "XMP-exif:GPSLatitude", "XMP-exif:GPSLongitude" }.Any(photo.Values.ContainsKey))
        {
            edits.Add(new("XMP-exif:GPSLatitude", EditMode.Set, N(Latitude)));
            edits.Add(new("XMP-exif:GPSLongitude", EditMode.Set, N(Longitude)));
        }
        // XMP altitude needs both an altitude value and an existing XMP altitude tag.
        if (photo is not null && Altitude is { } xmpAltitude && new[] { "XMP-exif:GPSAltitude", "XMP-exif:GPSAltitudeRef" }.Any(photo.Values.ContainsKey))
        {
            edits.Add(new("XMP-exif:GPSAltitude", EditMode.Set, N(Math.Abs(xmpAltitude))));
            edits.Add(new("XMP-exif:GPSAltitudeRef", EditMode.Set, xmpAltitude < 0 ? "1" : "0"));
        }
        return edits;
    }

    /// <summary>Parses a coordinate value in ExifTool's invariant form (rejects NaN, Infinity and hex).</summary>
    internal static double? Number(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) && double.IsFinite(number)
            ? number : null;

    /// <summary>An unsigned altitude with a 0/1 reference, negated when the reference marks below sea level.</summary>
    private static double? SignedAltitude(string group, PhotoAsset photo)
    {
        var value = Number(photo.Get(group + ":GPSAltitude"));
        var reference = photo.Get(group + ":GPSAltitudeRef").Trim();
        if (value is null || reference is not ("0" or "1")) return null;
        return Math.Abs(value.Value) * (reference == "1" ? -1 : 1);
    }
}

/// <summary>A single recorded position, its time, and the track segment it belongs to.</summary>
public sealed record TrackPoint(DateTimeOffset Time, GeoPosition Position, int Segment);

/// <summary>A photo the geotag pass matched to a position, with a note about the match.</summary>
public sealed record LocationMatch(string Path, GeoPosition? Position, string Note);

/// <summary>The per-file edit plans for writing geotags, plus the match details for display.</summary>
public sealed record LocationPlan(IReadOnlyList<FileEditPlan> Files, IReadOnlyList<LocationMatch> Matches);
