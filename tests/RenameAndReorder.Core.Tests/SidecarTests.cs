/*
 * Writes XMP sidecars for read photos and imports them onto other photos matched by base name. The
 * import plan either keeps fields the target already has or replaces them, and is applied through
 * TestPhotos.ApplyAsync. A second test saves embedded JPEG previews as files and notes photos that
 * have none.
 */
namespace RenameAndReorder.Core.Tests;

public class SidecarTests
{
    [Fact]
    public async Task SidecarsExportedFromOnePhotoImportOntoAnotherOfTheSameName()
    {
        using var photos = new TestPhotos();
        // IPTC, IFD0 and ExifIFD tags are set so the import can show them arriving under XMP
        // names.
        var sources = await photos.ReadAsync(
            photos.Photo("shoot/a.jpg", "XMP-dc:Title=Evening", "IPTC:Keywords=beach", "IFD0:Artist=Ann", "XMP-xmp:Rating=4",
                "ExifIFD:DateTimeOriginal=2024:05:06 07:08:09"),
            photos.Photo("shoot/plain.jpg"));
        var folder = Path.Combine(photos.Folder, "sidecars");

        // With false each sidecar is named after the base name (a.xmp), and plain.jpg yields a
        // note instead of a file.
        var exported = await photos.Tool.ExportSidecarsAsync(MetadataSidecars.PlanExports(sources, folder, false, ".xmp"));

        Assert.Equal([Path.Combine(folder, "a.xmp")], exported.Outputs);
        Assert.Equal(["plain.jpg: no supported portable fields."], exported.Notes);
        // Planning again fails because a.xmp now exists, and .txt is not an accepted extension.
        Assert.Throws<IOException>(() => MetadataSidecars.PlanExports(sources, folder, false, ".xmp"));
        Assert.Throws<ArgumentException>(() => MetadataSidecars.PlanExports(sources, folder, false, ".txt"));

        var targets = await photos.ReadAsync(photos.Photo("copy/a.jpg", "XMP-xmp:Rating=2"), photos.Photo("copy/b.jpg"));
        // true keeps fields the target already has, so its rating 2 survives the sidecar's 4.
        var import = await photos.Tool.PlanSidecarImportAsync(targets, folder, true);

        Assert.Equal([targets[0].Path], import.Files.Select(f => f.Path));
        Assert.Equal(["b.jpg: no matching XMP sidecar."], import.Notes);
        Assert.DoesNotContain(import.Files[0].Edits, e => e.Key == "XMP-xmp:Rating");
        var written = (await photos.ApplyAsync(import.Files)).Single();
        Assert.Equal("Evening", written.Get("XMP-dc:Title"));
        // The IPTC keyword lands in XMP-dc:Subject, the IFD0 artist in XMP-dc:Creator and the EXIF
        // date in XMP-exif:DateTimeOriginal.
        Assert.Equal(["beach"], MetadataBatchRecipes.ReadList(written, "XMP-dc:Subject"));
        Assert.Equal("Ann", written.Get("XMP-dc:Creator"));
        Assert.Equal("2024:05:06 07:08:09", written.Get("XMP-exif:DateTimeOriginal"));
        Assert.Equal("2", written.Get("XMP-xmp:Rating"));

        // With false the sidecar's rating replaces the target's.
        var replacing = await photos.Tool.PlanSidecarImportAsync(targets, folder, false);
        Assert.Equal("4", replacing.Files[0].Edits.Single(e => e.Key == "XMP-xmp:Rating").Value);
        // A second sidecar, a.jpg.xmp, also matches a.jpg, and planning the import then throws.
        File.Copy(Path.Combine(folder, "a.xmp"), Path.Combine(folder, "a.jpg.xmp"));
        await Assert.ThrowsAsync<IOException>(() => photos.Tool.PlanSidecarImportAsync(targets, folder, true));
    }

    [Fact]
    public async Task EmbeddedJpegPreviewsAreSavedAndPhotosWithoutOneAreNoted()
    {
        using var photos = new TestPhotos();
        var thumbnail = photos.Photo("thumbnail.jpg");
        // ExifTool's "<=" loads the thumbnail file's bytes into the tag, giving a.jpg an embedded
        // preview.
        var sources = await photos.ReadAsync(photos.Photo("raw/a.jpg", "ThumbnailImage<=" + thumbnail), photos.Photo("raw/b.jpg"));
        var folder = Path.Combine(photos.Folder, "previews");

        // With true the output keeps the full file name before the extension, as in
        // a.jpg.preview.jpg.
        var result = await photos.Tool.ExportEmbeddedPreviewsAsync(MetadataSidecars.PlanExports(sources, folder, true, ".preview.jpg"));

        var output = Path.Combine(folder, "a.jpg.preview.jpg");
        Assert.Equal([output], result.Outputs);
        Assert.Equal(File.ReadAllBytes(thumbnail), File.ReadAllBytes(output));
        Assert.Equal(["b.jpg: no readable embedded JPEG for the chosen preview type."], result.Notes);
        // Only a thumbnail was written, so asking for JpgFromRaw exports nothing.
        var chosen = await photos.Tool.ExportEmbeddedPreviewsAsync(MetadataSidecars.PlanExports(sources, Path.Combine(photos.Folder, "large"), true, ".preview.jpg"), "JpgFromRaw");
        Assert.Empty(chosen.Outputs);
        // Passing Largest as the preview type throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => photos.Tool.ExportEmbeddedPreviewsAsync(
            MetadataSidecars.PlanExports(sources, Path.Combine(photos.Folder, "other"), true, ".preview.jpg"), "Largest"));
    }
}
