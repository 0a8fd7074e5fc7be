/*
 * Turns a set of common field values into per-photo edit plans, writing each value to the XMP,
 * EXIF and IPTC tags linked to its field. All inputs are validated up front, and photos that end
 * up with no edits are dropped from the result.
 */
namespace RenameAndReorder.Core;

/// <summary>
/// Xmp, Exif and Iptc name the linked tags for one field; a null means the field has no tag in that
/// standard.
/// </summary>
public sealed record CommonMetadataField(string Id, string Label, string? Xmp, string? Exif, string? Iptc);

public static class CommonMetadata
{
    // XMP first, then EXIF; IPTC is written only where the file already holds
    // IPTC and the caller asks for it to be kept up to date.
    public static IReadOnlyList<CommonMetadataField> Fields { get; } =
    [
        new("title", "Title", "XMP-dc:Title", null, "IPTC:ObjectName"),
        new("description", "Caption / description", "XMP-dc:Description", "IFD0:ImageDescription", "IPTC:Caption-Abstract"),
        new("creator", "Photographer / creator", "XMP-dc:Creator", "IFD0:Artist", "IPTC:By-line"),
        new("copyright", "Copyright", "XMP-dc:Rights", "IFD0:Copyright", "IPTC:CopyrightNotice"),
        new("keywords", "Keywords · separate with semicolons", "XMP-dc:Subject", null, "IPTC:Keywords"),
        new("rating", "Rating · −1 rejected, 0 unrated, 1–5 stars", "XMP-xmp:Rating", null, null),
        new("label", "Color label · text", "XMP-xmp:Label", null, null)
    ];

    public static IReadOnlyList<FileEditPlan> Build(
        IReadOnlyList<PhotoAsset> photos,
        IReadOnlyDictionary<string, string> values,
        bool updateExistingIptc = true,
        EditMode keywordMode = EditMode.Set,
        IReadOnlySet<string>? preserveExistingLists = null)
    {
        // All argument checks run before any photo is looked at, so a bad input fails the whole
        // batch.
        if (values.Count == 0) throw new ArgumentException("Enable at least one field to update.");
        if (values.Keys.Any(key => Fields.All(f => f.Id != key))) throw new ArgumentException("Unknown common metadata field.");
        if (keywordMode is not (EditMode.Set or EditMode.AppendList or EditMode.RemoveListItems))
            throw new ArgumentException("Choose replace, add, or remove keywords.");
        // An empty rating is allowed here and later becomes a removal; otherwise it must parse as
        // an invariant integer from −1 to 5.
        if (values.TryGetValue("rating", out var rating) && rating.Length > 0 &&
            (!int.TryParse(rating, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int number) || number is < -1 or > 5))
            throw new ArgumentException("Rating must be a whole number from −1 to 5.");

        return photos.Select(photo =>
        {
            var changes = new List<MetadataEdit>();
            // The IPTC check looks case-insensitively for any tag already read from the file that
            // starts with "IPTC:", and setting updateExistingIptc to false skips IPTC entirely.
            bool preserveIptc = updateExistingIptc && photo.Values.Keys.Any(k => k.StartsWith("IPTC:", StringComparison.OrdinalIgnoreCase));
            foreach (var field in Fields.Where(f => values.ContainsKey(f.Id)))
            {
                string value = values[field.Id];
                foreach (string? key in new[] { field.Xmp, field.Exif, preserveIptc ? field.Iptc : null }.OfType<string>())
                {
                    var fieldInfo = FieldCatalog.Find(key) ?? throw new ArgumentException("Unsupported field: " + key);
                    // Only keywords honour the add and remove modes; every other field is always
                    // replaced.
                    var mode = field.Id == "keywords" ? keywordMode : EditMode.Set;
                    MetadataEdit edit;
                    // An empty value in replace mode clears the tag.
                    if (value.Length == 0)
                    {
                        if (mode is EditMode.AppendList or EditMode.RemoveListItems) continue; // nothing specific to add or remove
                        edit = new MetadataEdit(key, EditMode.Remove, "");
                    }
                    else if (fieldInfo.IsList)
                    {
                        // Keywords are split on semicolons, so "sea; sky;;" gives two items; other
                        // list fields take the whole text as one item.
                        IReadOnlyList<string> listValues = field.Id == "keywords"
                            ? value.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                            : [value];
                        // When existing lists are kept, reuse this file's current
                        // values; the photo may hold them in any of the linked fields.
                        if (mode == EditMode.Set && preserveExistingLists?.Contains(field.Id) is true)
                        {
                            // Takes the first linked tag that already has text and uses that tag's
                            // current contents in place of the entered value, read as a list or as
                            // one item.
                            string? existing = new[] { field.Xmp, field.Exif, field.Iptc }.OfType<string>()
                                .FirstOrDefault(k => !string.IsNullOrEmpty(photo.Get(k)));
                            if (existing != null)
                                listValues = FieldCatalog.Find(existing)?.IsList == true
                                    ? MetadataBatchRecipes.ReadList(photo, existing)
                                    : new[] { photo.Get(existing) };
                        }
                        edit = new MetadataEdit(key, mode, "") { ListValues = listValues };
                    }
                    else
                    {
                        edit = new MetadataEdit(key, EditMode.Set, value);
                    }
                    edit.Validate();
                    changes.Add(edit);
                }
            }
            // Plans whose fields were all skipped, such as adding keywords with empty text, are
            // removed by the following filter.
            return new FileEditPlan(photo.Path, changes);
        }).Where(p => p.Edits.Count > 0).ToArray();
    }
}
