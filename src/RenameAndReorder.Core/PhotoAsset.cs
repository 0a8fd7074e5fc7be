/*
 * Describes photos from a case-insensitive dictionary of raw JSON tag values keyed like
 * "Group:Tag", and derives display strings, camera and lens identity, capture time and a Photo
 * snapshot from them. FieldCatalog loads the supported field definitions from an embedded JSON
 * resource once. MetadataFilter tests an asset against one condition by comparing strings, and
 * MetadataEdit describes and validates a requested change against that catalog. A key missing from
 * the catalog cannot be edited.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RenameAndReorder.Core;

public sealed record MetadataField(string Key, string Label, string Category, string Type, bool IsList, bool IsTime, Dictionary<string, string> Options)
{
    /// <summary>
    /// List and time fields are never numeric, even if their type string starts with "int" or
    /// "rational".
    /// </summary>
    public bool IsNumeric => !IsList && !IsTime && (Type.StartsWith("int") || Type.StartsWith("rational") || Type is "real" or "float" or "double");
    public string Display => $"{Label}  ·  {Key}"; public override string ToString() => Display;
}
public static class FieldCatalog
{
    static List<MetadataField> Load() { using var s = typeof(FieldCatalog).Assembly.GetManifestResourceStream("RenameAndReorder.Core.metadata-fields.json")!; return JsonSerializer.Deserialize<List<MetadataField>>(s)!; }
    /// <summary>
    /// All must stay declared above ByKey, because static fields initialize in textual order and
    /// ByKey reads All.
    /// </summary>
    public static readonly IReadOnlyList<MetadataField> All = Load();
    /// <summary>
    /// ToDictionary throws if two catalog keys differ only by letter case.
    /// </summary>
    static readonly Dictionary<string, MetadataField> ByKey = All.ToDictionary(f => f.Key, StringComparer.OrdinalIgnoreCase);
    public static MetadataField? Find(string key) => ByKey.GetValueOrDefault(key);
}

public sealed class PhotoAsset
{
    public required string Path { get; init; }
    public Dictionary<string, JsonElement> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string FileName => System.IO.Path.GetFileName(Path);
    public string? Folder => System.IO.Path.GetDirectoryName(Path);
    /// <summary>
    /// An absent tag yields "" rather than null, so every caller treats an empty string as missing.
    /// </summary>
    public string Get(string key) => Values.TryGetValue(key, out var v) ? Display(v) : "";
    /// <summary>
    /// Tries the keys in order and skips empty or whitespace-only values, so a blank earlier tag
    /// does not hide a later one.
    /// </summary>
    public string First(params string[] keys) => keys.Select(Get).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    public string Make => First("IFD0:Make", "XMP-tiff:Make");
    public string Model => First("IFD0:Model", "XMP-tiff:Model");
    /// <summary>
    /// If Model already starts with the first word of Make, Model is used alone: Make "Acme Corp"
    /// with Model "Acme X1" gives "Acme X1", while Make "Acme" with Model "Z9" gives "Acme Z9". An
    /// empty Make splits to "", which every Model starts with, so Model is returned unchanged.
    /// </summary>
    public string Camera => string.IsNullOrWhiteSpace(Model + Make) ? "Unknown camera" : Model.StartsWith(Make.Split(' ')[0], StringComparison.OrdinalIgnoreCase) ? Model : (Make + " " + Model).Trim();
    public string Serial => First("ExifIFD:SerialNumber", "Nikon:SerialNumber", "Nikon:SerialNumber2", "Nikon:InternalSerialNumber", "Canon:SerialNumber", "Sony:SerialNumber", "Sony:InternalSerialNumber", "Fujifilm:SerialNumber", "Panasonic:SerialNumber", "Olympus:SerialNumber", "XMP-exifEX:BodySerialNumber");
    public string Lens => First("ExifIFD:LensModel", "Display:Lens", "Canon:LensModel", "Sony:LensModel", "XMP-aux:Lens", "Nikon:Lens", "Composite:LensID") is { Length: > 0 } lens ? lens : "Unknown lens";
    public string DetectedCameraId => Camera + (Serial.Length > 0 ? " · " + Serial : " · no serial");
    public string? ManualCameraId { get; set; }
    /// <summary>
    /// A manually assigned id replaces the detected one completely, including its serial part.
    /// </summary>
    public string CameraId => ManualCameraId ?? DetectedCameraId;
    /// <summary>
    /// Falls back to 1 when the tag is missing or is not a plain integer.
    /// </summary>
    public int Orientation => int.TryParse(Get("IFD0:Orientation"), out var v) ? v : 1;
    public string Warning => First("ExifTool:Error", "ExifTool:Warning");
    public PhotoTime? Capture => Time("Composite:SubSecDateTimeOriginal") ?? Time("ExifIFD:DateTimeOriginal") ?? Time("XMP-exif:DateTimeOriginal");
    public string CaptureText => Capture?.ToString() ?? "No capture time";
    public PhotoTime? Time(string key) => MetadataReader.TryParse(Get(key), out var t) ? t : null;
    /// <summary>
    /// Arrays are flattened recursively and joined with "; ". Numbers and booleans keep their raw
    /// JSON text.
    /// </summary>
    public static string Display(JsonElement value) => value.ValueKind switch { JsonValueKind.String => value.GetString() ?? "", JsonValueKind.Array => string.Join("; ", value.EnumerateArray().Select(Display)), JsonValueKind.Null => "", _ => value.ToString() };
    public Photo ToPhoto()
    {
        var p = new Photo { Path = Path, Camera = Camera, Serial = Serial, ManualCameraId = ManualCameraId, Warning = Warning };
        // Each group lists its keys in priority order. The first key whose value parses as a time
        // fills the group, and a group with no parseable key is left out of Times.
        var canonical = new Dictionary<string, string[]> { ["capture"] = ["Composite:SubSecDateTimeOriginal", "ExifIFD:DateTimeOriginal", "XMP-exif:DateTimeOriginal"], ["digitized"] = ["Composite:SubSecCreateDate", "ExifIFD:CreateDate"], ["modified"] = ["Composite:SubSecModifyDate", "IFD0:ModifyDate"], ["gps"] = ["Composite:GPSDateTime"], ["fileCreated"] = ["System:FileCreateDate"], ["fileModified"] = ["System:FileModifyDate"] };
        foreach (var group in canonical) { var t = group.Value.Select(Time).FirstOrDefault(v => v != null); if (t != null) p.Times[group.Key] = t; }
        foreach (var value in Values)
        {
            // Splits only at the first colon, so "A:B:C" becomes group "A" and name "B:C". A key
            // without a colon uses the whole key as both group and name.
            var parts = value.Key.Split(':', 2);
            p.Metadata.Add(new(parts[0], parts.Length > 1 ? parts[1] : parts[0], Display(value.Value)));
            // Any tag whose key contains "date" or "time" and parses is also stored under "tag:"
            // plus the key. Canonical tags therefore appear in Times twice.
            if (Regex.IsMatch(value.Key, "date|time", RegexOptions.IgnoreCase) && Time(value.Key) is { } t) p.Times["tag:" + value.Key] = t;
        }
        return p;
    }
}

public sealed record MetadataFilter(string Key, FilterOperator Operator, string Value)
{
    /// <summary>
    /// Inserts spaces at lower-to-upper case boundaries, so DoesNotContain reads "does not
    /// contain".
    /// </summary>
    public string Description => $"{Key} {Regex.Replace(Operator.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant()} {Value}";
    public bool Matches(PhotoAsset photo)
    {
        // Keys starting with "$" select derived properties instead of raw tags.
        var actual = Key switch { "$filename" => photo.FileName, "$camera" => photo.CameraId, "$lens" => photo.Lens, _ => photo.Get(Key) };
        var comparison = StringComparison.OrdinalIgnoreCase;
        // GreaterThan and LessThan are false for an empty value. An unrecognised operator behaves
        // like Contains.
        return Operator switch
        {
            FilterOperator.Equals => actual.Equals(Value, comparison),
            FilterOperator.NotEquals => !actual.Equals(Value, comparison),
            FilterOperator.Contains => actual.Contains(Value, comparison),
            FilterOperator.DoesNotContain => !actual.Contains(Value, comparison),
            FilterOperator.GreaterThan => actual.Length > 0 && Compare(actual) > 0,
            FilterOperator.LessThan => actual.Length > 0 && Compare(actual) < 0,
            FilterOperator.Present => actual.Length > 0,
            FilterOperator.Missing => actual.Length == 0,
            _ => actual.Contains(Value, comparison)
        };
    }
    int Compare(string actual)
    {
        // Numbers are compared first, so "10" is greater than "9", although as strings "10" would
        // sort before "9". Next come times, then a case-insensitive ordinal string comparison.
        if (decimal.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out var a) && decimal.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var b)) return a.CompareTo(b);
        if (MetadataReader.TryParse(actual, out var time))
        {
            if (MetadataReader.TryParse(Value, out var other)) return time.Local.CompareTo(other.Local);
            // A time that is compared against a value that is neither a PhotoTime nor a DateTime
            // falls through to the string comparison.
            if (DateTime.TryParse(Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) return time.Local.CompareTo(date);
        }
        return string.Compare(actual, Value, StringComparison.OrdinalIgnoreCase);
    }
}

public sealed record MetadataEdit(string Key, EditMode Mode, string Value)
{
    public IReadOnlyList<string>? ListValues { get; init; }
    /// <summary>
    /// Explicit entries win. Otherwise Value is split on ';', trimmed, and blanks are dropped, so
    /// "a; ;b" gives ["a", "b"].
    /// </summary>
    public IReadOnlyList<string> GetListValues()=>ListValues??Value.Split(';',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
    public string Description
    {
        get
        {
            var label = FieldCatalog.Find(Key)?.Label ?? Key;
            if (Mode == EditMode.Remove) return label + " · Remove this field";
            if (Mode is EditMode.AppendList or EditMode.RemoveListItems)
                return $"{label} · {(Mode == EditMode.AppendList ? "Add list entries" : "Remove matching list entries")}: {string.Join("; ",GetListValues())}";
            if (Mode == EditMode.ShiftTime && decimal.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds))
            {
                // Picks the largest unit that divides the shift exactly: 7200 gives 2 hours, 90
                // gives 90 seconds, and 0 gives 0 seconds.
                var (amount,unit)=seconds!=0&&seconds%86400==0?(seconds/86400,"days"):seconds!=0&&seconds%3600==0?(seconds/3600,"hours"):seconds!=0&&seconds%60==0?(seconds/60,"minutes"):(seconds,"seconds");
                return $"{label} · {(amount>=0?"+":"")}{amount.ToString(CultureInfo.InvariantCulture)} {unit}";
            }
            if (Mode == EditMode.ShiftNumber) return label + " · Adjust by " + Value;
            // Line breaks become spaces and the text is cut at 100 characters so the description
            // stays on one line.
            var preview = (ListValues==null?Value:string.Join("; ",ListValues)).Replace('\r',' ').Replace('\n',' ');
            return label + " · Set to " + (preview.Length > 100 ? preview[..100] + "…" : preview);
        }
    }
    public void Validate()
    {
        // The basic shape is checked first, so the later checks can rely on a non-null Value and a
        // defined Mode.
        if (string.IsNullOrWhiteSpace(Key) || Value is null || !Enum.IsDefined(Mode)) throw new ArgumentException("The metadata operation is invalid.");
        var field = FieldCatalog.Find(Key) ?? throw new ArgumentException(Key + " is read-only or unsupported.");
        if (Mode is EditMode.AppendList or EditMode.RemoveListItems && !field.IsList) throw new ArgumentException("Choose a list field, such as keywords, for this operation.");
        if (ListValues!=null&&(!field.IsList||Mode is not (EditMode.Set or EditMode.AppendList or EditMode.RemoveListItems)))throw new ArgumentException("Explicit entries are only supported for list operations.");
        // For list fields this check runs before the empty-value check below. An empty Set on a
        // list field is therefore reported as missing entries.
        if(field.IsList&&Mode is EditMode.Set or EditMode.AppendList or EditMode.RemoveListItems){var entries=GetListValues();if(entries.Count==0||entries.Any(v=>string.IsNullOrEmpty(v)||v.Contains('\0')))throw new ArgumentException("Enter at least one list entry. Entries cannot contain null characters.");}
        if (Mode == EditMode.ShiftTime && !(field.IsTime && decimal.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) throw new ArgumentException("Choose a time field and enter a signed number of seconds.");
        if (Mode == EditMode.ShiftNumber && !(field.IsNumeric && decimal.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))) throw new ArgumentException("Choose a numeric field and enter a signed amount.");
        // Only non-list fields reach this check with an empty Value. Clearing a field has to go
        // through Remove instead.
        if (Mode == EditMode.Set && Value.Length == 0 && ListValues==null) throw new ArgumentException("Enter a value, or use Remove to delete this field.");
    }
}
