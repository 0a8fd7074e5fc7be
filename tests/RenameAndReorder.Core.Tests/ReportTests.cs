/*
 * Builds metadata reports from photos read by TestPhotos, writes them as CSV, JSON or HTML, parses
 * them back and compares them field by field. Parsed reports are imported onto other photos
 * matched by file name. PrepareImport returns review rows, errors and edit plans, and the plans
 * are applied and the photos re-read. Other tests cover malformed reports, imports refused for
 * name clashes, missing matches or bad values, and a tag-by-tag comparison of two photos.
 */
using System.Security.Cryptography;

namespace RenameAndReorder.Core.Tests;

public class ReportTests
{
    /// <summary>
    /// Opening of a JSON report up to the start of its photos array; tests append photo objects and
    /// the closing "]}" to build whole documents.
    /// </summary>
    const string Json = "{\"format\":\"exif-data-editor-pro-metadata\",\"version\":1,\"photos\":[";

    /// <summary>
    /// Two reports match when they list the same (Id, FileName) pairs in the same order and each
    /// photo has the same key set, with every value equal under MetadataReports.SameValue rather
    /// than by raw text.
    /// </summary>
    static void AssertSame(MetadataReport expected, MetadataReport actual)
    {
        Assert.Equal(expected.Photos.Select(p => (p.Id, p.FileName)), actual.Photos.Select(p => (p.Id, p.FileName)));
        foreach (var (e, a) in expected.Photos.Zip(actual.Photos))
        {
            // Keys are sorted first, so a parser may return them in any order.
            Assert.Equal(e.Metadata.Keys.Order(), a.Metadata.Keys.Order());
            // The key doubles as the failure message, so a mismatch names the tag that differs.
            Assert.All(e.Metadata, v => Assert.True(MetadataReports.SameValue(v.Value, a.Metadata[v.Key]), v.Key));
        }
    }

    [Fact]
    public async Task ACsvOrJsonReportReadsBackAndAppliesItsDetailsToPhotosOfTheSameName()
    {
        using var photos = new TestPhotos();
        // The S and W references turn the stored positive numbers negative once the position is
        // read back.
        var a = photos.Photo("shoot/a.jpg", "XMP-dc:Title=Evening", "XMP-dc:Subject=beach", "XMP-dc:Subject=sun", "XMP-xmp:Rating=4",
            "GPS:GPSLatitude=50.5", "GPS:GPSLatitudeRef=S", "GPS:GPSLongitude=8.25", "GPS:GPSLongitudeRef=W");
        // A name starting with '=' exercises the CSV cell guard checked below.
        var b = photos.Photo("shoot/=b.jpg", "XMP-dc:Title=Second");
        // The target already holds the same rating, so that field must review as Unchanged, while
        // its title differs.
        var targetA = photos.Photo("copy/a.jpg", "XMP-dc:Title=Old", "XMP-xmp:Rating=4");
        var targetB = photos.Photo("copy/=b.jpg");
        var sources = await photos.ReadAsync(a, b);
        var targets = await photos.ReadAsync(targetA, targetB);

        var report = MetadataReports.Create(sources);
        var csv = MetadataReports.ToCsv(report);
        // A leading byte order mark is added to show ParseCsv accepts input that begins with one.
        var fromCsv = MetadataReports.ParseCsv("\uFEFF" + csv);
        var fromJson = MetadataReports.ParseJson(MetadataReports.ToJson(report));

        Assert.Equal(["a.jpg", "=b.jpg"], report.Photos.Select(p => p.FileName));
        // Only bare file names are kept, and folder and source-path fields are left out of the
        // report.
        Assert.DoesNotContain(report.Photos[0].Metadata.Keys, k => k is "System:Directory" or "SourceFile");
        // The id is quoted and the name gains a leading apostrophe so spreadsheet programs do not
        // read '=b.jpg' as a formula; AssertSame then shows parsing strips it again.
        Assert.Contains("\"2\",\"'=b.jpg\",", csv);
        AssertSame(report, fromCsv);
        AssertSame(report, fromJson);
        // Passing true to Create puts the full path of the source photo into the HTML.
        Assert.Contains(Path.GetFullPath(a), MetadataReports.ToHtml(MetadataReports.Create(sources, true)));
        // A title holding a script element must not appear as a literal <script> tag in the HTML.
        Assert.DoesNotContain("<script>", MetadataReports.ToHtml(MetadataReports.Create(await photos.ReadAsync(
            [photos.Photo("x.jpg", "XMP-dc:Title=<script>alert(1)</script>")]))));

        // Only GPS:GPSLatitude is selected, yet the written photo ends up with longitude and both
        // references as well, so one GPS field brings in the group the report holds.
        var review = MetadataReports.PrepareImport(fromCsv, targets, ["XMP-dc:Title", "XMP-dc:Subject", "XMP-xmp:Rating", "GPS:GPSLatitude"]);

        // Each report photo finds exactly one target by name here, so the review can be previewed.
        Assert.True(review.CanPreview);
        Assert.Contains(review.Rows, r => r is { FileName: "a.jpg", Key: "XMP-xmp:Rating", Status: "Unchanged" });
        Assert.Contains(review.Rows, r => r is { FileName: "a.jpg", Key: "XMP-dc:Title", Before: "Old", After: "Evening" });
        // ApplyAsync prepares and applies the plans as one transaction, then re-reads the targets
        // in plan order, so written[0] is copy/a.jpg.
        var written = await photos.ApplyAsync(review.Plans);
        Assert.Equal("Evening", written[0].Get("XMP-dc:Title"));
        Assert.Equal(["beach", "sun"], MetadataBatchRecipes.ReadList(written[0], "XMP-dc:Subject"));
        var position = GeoPosition.FromPhoto(written[0])!;
        // Latitude 50.5 with reference S reads back as -50.5, and longitude 8.25 with reference W
        // as -8.25.
        Assert.Equal((-50.5, -8.25), (position.Latitude, position.Longitude));
        Assert.Equal("Second", written[1].Get("XMP-dc:Title"));

        // The hash field holds the uppercase hex SHA-256 of the file's bytes, matching
        // Convert.ToHexString.
        var hashed = await MetadataReports.CreateWithHashesAsync(sources);
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(a))), hashed.Photos[0].Metadata["Report:SHA256"].GetString());
        // The hash is report-only data: selecting it for import yields an error and blocks the
        // preview.
        var blocked = MetadataReports.PrepareImport(hashed, targets, ["Report:SHA256"]);
        Assert.False(blocked.CanPreview);
        Assert.Contains("a.jpg · Report:SHA256: This field is read-only or unsupported.", blocked.Errors);
    }

    [Fact]
    public async Task BadReportsAndUnsafeImportsAreRefused()
    {
        // A different format marker is refused.
        Assert.Throws<FormatException>(() => MetadataReports.ParseJson("{\"format\":\"other\",\"version\":1,\"photos\":[]}"));
        // A file name containing a parent-folder part is refused.
        Assert.Throws<FormatException>(() => MetadataReports.ParseJson(Json + "{\"id\":\"1\",\"fileName\":\"../a.jpg\",\"metadata\":{}}]}"));
        // Two keys that differ only in case count as duplicates.
        Assert.Throws<FormatException>(() => MetadataReports.ParseJson(Json + "{\"id\":\"1\",\"fileName\":\"a.jpg\",\"metadata\":{\"XMP-dc:Title\":\"x\",\"xmp-dc:title\":\"y\"}}]}"));
        // CSV input must carry the exact expected header.
        Assert.Throws<FormatException>(() => MetadataReports.ParseCsv("Id,Name,Tag,Type,Value\n"));
        // Type says Number but ValueJson holds the JSON string "x", so the row is refused.
        Assert.Throws<FormatException>(() => MetadataReports.ParseCsv("PhotoId,FileName,Tag,Type,ValueJson\n1,a.jpg,XMP-dc:Title,Number,\"\"\"x\"\"\"\n"));
        // A quoted cell still open at the end of the input is refused.
        Assert.Throws<FormatException>(() => MetadataReports.ParseCsv("PhotoId,FileName,Tag,Type,ValueJson\n1,a.jpg,XMP-dc:Title,String,\"\"\"x\n"));

        using var photos = new TestPhotos();
        // Two targets named b.jpg in different folders make that name ambiguous, and no target is
        // named c.jpg.
        var targets = await photos.ReadAsync(photos.Photo("one/a.jpg"), photos.Photo("one/b.jpg"), photos.Photo("two/b.jpg"));
        // Photo 1 carries an empty title, a non-numeric rating and a latitude without its
        // reference, each tripping a different check below.
        var report = MetadataReports.ParseJson(Json +
            "{\"id\":\"1\",\"fileName\":\"a.jpg\",\"metadata\":{\"GPS:GPSLatitude\":5,\"XMP-dc:Title\":\"\",\"XMP-xmp:Rating\":\"high\"}}," +
            "{\"id\":\"2\",\"fileName\":\"b.jpg\",\"metadata\":{\"XMP-dc:Title\":\"B\"}}," +
            "{\"id\":\"3\",\"fileName\":\"c.jpg\",\"metadata\":{\"XMP-dc:Title\":\"C\"}}]}");

        var titles = MetadataReports.PrepareImport(report, targets, ["XMP-dc:Title", "XMP-xmp:Rating"]);
        // An empty report value is skipped instead of clearing the target's field.
        Assert.Contains(titles.Rows, r => r is { FileName: "a.jpg", Key: "XMP-dc:Title", Status: "Skipped · empty values never delete fields" });
        Assert.Contains("a.jpg · XMP-xmp:Rating: This field requires a finite numeric raw value.", titles.Errors);
        Assert.Contains("b.jpg: matches more than one selected photo; select just one folder first.", titles.Errors);
        Assert.Contains("c.jpg: no matching photo in the selected workspace files.", titles.Errors);
        // Every photo either errored or was skipped, so no plans are produced.
        Assert.Empty(titles.Plans);
        // Only a.jpg holds the selected key, and the error list is exactly its GPS error, so
        // photos without any selected field raise no match errors.
        var location = MetadataReports.PrepareImport(report, targets, ["GPS:GPSLatitude"]);
        Assert.Equal(["a.jpg: imported GPS coordinates or altitude are missing a companion reference. Include the complete GPS group in the report."], location.Errors);
    }

    [Fact]
    public async Task ComparingTwoPhotosMarksEveryDifferentOrMissingDetail()
    {
        using var photos = new TestPhotos();
        var pair = await photos.ReadAsync(photos.Photo("a.jpg", "IFD0:Make=Canon", "XMP-dc:Title=One", "XMP-xmp:Rating=3"),
            photos.Photo("b.jpg", "IFD0:Make=Canon", "XMP-dc:Title=Two", "XMP-dc:Subject=x"));

        // Compare gives one row per key found on either photo.
        var rows = MetadataReports.Compare(pair[0], pair[1]).ToDictionary(r => r.Key);

        // Rows come back sorted by key, ignoring case.
        Assert.Equal(rows.Keys.Order(StringComparer.OrdinalIgnoreCase), rows.Keys);
        Assert.Equal(new MetadataComparisonRow("IFD0:Make", "IFD0", "Canon", "Canon", "String", "String", false), rows["IFD0:Make"]);
        Assert.Equal(new MetadataComparisonRow("XMP-dc:Title", "XMP-dc", "One", "Two", "String", "String", true), rows["XMP-dc:Title"]);
        // A field missing on one side shows as "(not present)" with type Missing, and arrays are
        // shown as JSON.
        Assert.Equal(new MetadataComparisonRow("XMP-dc:Subject", "XMP-dc", "(not present)", "[\"x\"]", "Missing", "Array", true), rows["XMP-dc:Subject"]);
        Assert.Equal(("3", "(not present)", true), (rows["XMP-xmp:Rating"].Left, rows["XMP-xmp:Rating"].Right, rows["XMP-xmp:Rating"].Different));
        // The file names are compared too and marked different.
        Assert.True(rows["System:FileName"].Different);
    }
}
