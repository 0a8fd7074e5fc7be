/*
 * Tests of reading and writing photo metadata: ReadAsync through the test tool, the separate
 * MetadataReader, and the error given for unreadable files. They also cover the prepare, apply and
 * restore cycle of MetadataTransactions and the check made on the bundled engine's folder. Prepare
 * stages edits without touching the photo, Apply writes them and keeps a backup, and a restore is
 * itself prepared and applied as a further batch.
 */
namespace RenameAndReorder.Core.Tests;

public class ExifToolTests
{
    [Fact]
    public async Task ReadingReturnsTheCameraSerialCaptureAndLensFromTheFile()
    {
        using var photos = new TestPhotos();
        var path = photos.Photo("a.jpg", "IFD0:Make=Canon", "IFD0:Model=Canon EOS R5", "ExifIFD:SerialNumber=012345",
            "ExifIFD:DateTimeOriginal=2024:05:06 07:08:09", "ExifIFD:SubSecTimeOriginal=25", "ExifIFD:OffsetTimeOriginal=+02:00",
            "ExifIFD:LensModel=RF24-70mm F2.8 L IS USM");

        var photo = await photos.ReadAsync(path);

        Assert.Equal(Path.GetFullPath(path), photo.Path);
        Assert.Equal("Canon EOS R5", photo.Camera);
        Assert.Equal("012345", photo.Serial);
        Assert.Equal("RF24-70mm F2.8 L IS USM", photo.Lens);
        // SubSecTimeOriginal 25 is the fraction .25, so the expected time carries 250 milliseconds
        // along with the +02:00 offset.
        Assert.Equal(new PhotoTime(new DateTime(2024, 5, 6, 7, 8, 9, 250), TimeSpan.FromHours(2)), photo.Capture);
        // CameraId joins the model and the serial with a middle dot.
        Assert.Equal("Canon EOS R5 · 012345", photo.CameraId);
    }

    [Fact]
    public async Task ReadingOnlyFilesThatCannotBeReadGivesThePlainMessage()
    {
        using var photos = new TestPhotos();
        // The only path given does not exist, so every file in the call fails and the plain
        // message is expected.
        var error = await Assert.ThrowsAsync<IOException>(() => photos.Tool.ReadAsync([Path.Combine(photos.Folder, "gone.jpg")]));
        Assert.Equal("Some selected files could not be read. Check file access and retry.", error.Message);
    }

    [Fact]
    public void MetadataExtractorReaderReadsCaptureTimeCameraAndValues()
    {
        using var photos = new TestPhotos();
        var path = photos.Photo("b.jpg", "IFD0:Make=NIKON CORPORATION", "IFD0:Model=NIKON Z 6", "ExifIFD:DateTimeOriginal=2023:01:02 03:04:05",
            "ExifIFD:SubSecTimeOriginal=5");

        var photo = new MetadataReader().Read(path);

        Assert.Equal("", photo.Warning);
        // Unlike ReadAsync above, this reader's Camera joins the make and the model.
        Assert.Equal("NIKON CORPORATION NIKON Z 6", photo.Camera);
        // A sub-second value of 5 means .5, so 500 milliseconds, and the capture time is looked up
        // under the "capture" key of Times.
        Assert.Equal(new DateTime(2023, 1, 2, 3, 4, 5, 500), photo.Times["capture"].Local);
        Assert.Contains(photo.Metadata, m => m.Tag == "Model" && m.Value == "NIKON Z 6");
    }

    [Fact]
    public async Task EditsArePreparedOnCopiesAppliedWithBackupsAndRestoredToTheOriginalBytes()
    {
        using var photos = new TestPhotos();
        var path = photos.Photo("c.jpg", "ExifIFD:DateTimeOriginal=2024:01:01 10:00:00", "XMP-dc:Subject=beach");
        var modified = new DateTime(2020, 3, 4, 5, 6, 7, DateTimeKind.Utc);
        // The write time is set here so the test can show that applying edits keeps it.
        File.SetLastWriteTimeUtc(path, modified);
        var original = await File.ReadAllBytesAsync(path);
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);
        FileEditPlan[] plans =
        [
            new(path, [
                new MetadataEdit("XMP-dc:Subject", EditMode.AppendList, "sunset; beach"),
                new MetadataEdit("Composite:SubSecDateTimeOriginal", EditMode.ShiftTime, "90"),
                new MetadataEdit("XMP-dc:Title", EditMode.Set, "Evening")
            ])
        ];

        var batch = await transactions.PrepareAsync(plans, "Test edit");

        Assert.Equal("Preview ready", batch.State);
        // Preparing must leave the photo's bytes exactly as they were.
        Assert.Equal(original, await File.ReadAllBytesAsync(path));
        // Shifting by 90 seconds moves 10:00:00 to 10:01:30. The change is reported against the
        // stored ExifIFD tag rather than the composite key that was edited.
        Assert.Contains(batch.Changes, c => c.Key == "ExifIFD:DateTimeOriginal" && c.After == "2024:01:01 10:01:30");
        // Appending "sunset; beach" to a list holding beach adds only sunset, after the existing
        // item.
        Assert.Contains(batch.Changes, c => c.Key == "XMP-dc:Subject" && c.After == "beach; sunset");
        Assert.Contains(batch.Changes, c => c.Key == "XMP-dc:Title" && c.After == "Evening");

        await transactions.ApplyAsync(batch);

        var edited = await photos.ReadAsync(path);
        Assert.Equal(new DateTime(2024, 1, 1, 10, 1, 30), edited.Capture!.Local);
        Assert.Equal(["beach", "sunset"], MetadataBatchRecipes.ReadList(edited, "XMP-dc:Subject"));
        // The last write time after applying equals the one set before the edit.
        Assert.Equal(modified, File.GetLastWriteTimeUtc(path));
        // The single entry's backup holds the bytes from before the edit.
        Assert.Equal(original, await File.ReadAllBytesAsync(batch.Entries.Single().Backup));
        Assert.Equal("Completed", transactions.History().Single().State);

        // Restoring prepares a new batch from the completed batch's id. Applying it puts the
        // original bytes back and marks the first batch Restored.
        var restore = await transactions.PrepareRestoreAsync(batch.Id);
        await transactions.ApplyAsync(restore);

        Assert.Equal(original, await File.ReadAllBytesAsync(path));
        Assert.Equal("Restored", transactions.Load(batch.Id).State);
    }

    [Fact]
    public void TheEngineCheckRefusesADifferentStubOrTheOldBrotliLibrary()
    {
        using var photos = new TestPhotos();
        var engine = Path.Combine(photos.Folder, "Tools", "exiftool.exe");
        var library = Path.Combine(photos.Folder, "Tools", "exiftool_files", "lib");
        Directory.CreateDirectory(Path.Combine(library, "IO", "Compress"));
        Directory.CreateDirectory(Path.Combine(library, "IO", "Uncompress"));
        File.WriteAllText(engine, "");
        foreach (var codec in new[] { "Compress", "Uncompress" })
            File.WriteAllText(Path.Combine(library, "IO", codec, "Brotli.pm"), ExifToolSecurity.DisabledModuleText);
        // With both Brotli.pm files holding the expected disabled text and no legacy binary, the
        // check accepts the engine path, and it also accepts the launcher the tests use.
        ExifToolSecurity.VerifyBundledEngine(engine);
        ExifToolSecurity.VerifyBundledEngine(TestPhotos.Launcher);
        // RemoveLegacyBrotliBinary returns without error when there is no such file to delete.
        ExifToolSecurity.RemoveLegacyBrotliBinary(engine);

        var legacy = Path.Combine(library, "auto", "IO", "Compress", "Brotli", "Brotli.xs.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(legacy)!);
        File.WriteAllText(legacy, "old decoder");
        // Once the old compiled Brotli library exists the check throws IOException, until
        // RemoveLegacyBrotliBinary deletes that file.
        Assert.Throws<IOException>(() => ExifToolSecurity.VerifyBundledEngine(engine));
        ExifToolSecurity.RemoveLegacyBrotliBinary(engine);
        Assert.False(File.Exists(legacy));

        // Any change to a disabled module's text, here one appended line, also makes the check
        // throw.
        File.AppendAllText(Path.Combine(library, "IO", "Uncompress", "Brotli.pm"), "# changed\n");
        Assert.Throws<IOException>(() => ExifToolSecurity.VerifyBundledEngine(engine));
    }
}
