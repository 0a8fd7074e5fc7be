/*
 * Tests RenamePlanner, which turns Photo records and RenameOptions into a RenamePlan of rows with
 * new names and errors. It also tests RenameService, which applies a plan on disk, undoes it, and
 * recovers an interrupted run from records kept under a data root. Some tests write real JPEGs
 * with EXIF tags through TestPhotos and read them back. Others build Photo objects directly with
 * capture times, offsets and cameras. Plans are compared through Names, which joins each old and
 * new name with ">".
 */
namespace RenameAndReorder.Core.Tests;

public class RenameTests
{
    /// <summary>
    /// Progress sink that throws IOException when a reported message starts with any of the given
    /// prefixes, which lets a test stop Apply at a chosen step as if the app had quit.
    /// </summary>
    sealed class Interruption(params string[] stops) : IProgress<string>
    {
        public void Report(string value) { if (stops.Any(value.StartsWith)) throw new IOException("The app stopped."); }
    }

    /// <summary>
    /// Builds a Photo inside the test folder without writing a file; a capture time, if given, is
    /// stored under the "capture" key with the optional UTC offset.
    /// </summary>
    static Photo Shot(TestPhotos photos, string name, string? capture = null, string camera = "Canon", TimeSpan? offset = null)
    {
        var photo = new Photo { Path = Path.Combine(photos.Folder, name), Camera = camera };
        if (capture is not null) photo.Times["capture"] = new PhotoTime(DateTime.Parse(capture), offset);
        return photo;
    }

    static string[] Names(RenamePlan plan) => plan.Rows.Select(r => r.OriginalName + ">" + r.NewName).ToArray();

    /// <summary>
    /// Writes three real JPEGs with capture hours 12, 8 and 10 (c.jpg also tagged with a Pixel
    /// model), reads them back, and plans names with base "Trip", giving capture order b, c, a.
    /// </summary>
    static async Task<(TestPhotos Photos, RenameService Service, RenamePlan Plan)> ThreeRenamedPhotosAsync()
    {
        var photos = new TestPhotos();
        string[] paths =
        [
            photos.Photo("a.jpg", "ExifIFD:DateTimeOriginal=2024:05:06 12:00:00"),
            photos.Photo("b.jpg", "ExifIFD:DateTimeOriginal=2024:05:06 08:00:00"),
            photos.Photo("c.jpg", "ExifIFD:DateTimeOriginal=2024:05:06 10:00:00", "IFD0:Model=Pixel")
        ];
        var assets = await photos.ReadAsync(paths);
        var plan = RenamePlanner.Build(assets.Select(a => a.ToPhoto()).ToList(), new RenameOptions { BaseName = "Trip" });
        // RenameService keeps its undo and recovery records under DataRoot, so a new service over
        // the same root can pick them up.
        return (photos, new RenameService(photos.DataRoot), plan);
    }

    /// <summary>
    /// File names are sorted so that comparisons do not depend on the order the file system lists
    /// them in.
    /// </summary>
    static string[] FilesIn(string folder) => Directory.GetFiles(folder).Select(Path.GetFileName).Order().ToArray()!;

    [Fact]
    public async Task PhotosReadByExifToolAreRenamedInCaptureOrderAndUndoRestoresThem()
    {
        var (photos, service, plan) = await ThreeRenamedPhotosAsync();
        using var _ = photos;
        // The bytes of c.jpg are kept to show that renaming and undoing move the file without
        // altering its content.
        var pixel = await File.ReadAllBytesAsync(Path.Combine(photos.Folder, "c.jpg"));

        Assert.Equal(["b.jpg>Trip_001.jpg", "c.jpg>Trip_002.jpg", "a.jpg>Trip_003.jpg"], Names(plan));
        Assert.True(plan.CanApply);
        service.Apply(plan);

        Assert.Equal(["Trip_001.jpg", "Trip_002.jpg", "Trip_003.jpg"], FilesIn(photos.Folder));
        Assert.Equal(pixel, await File.ReadAllBytesAsync(Path.Combine(photos.Folder, "Trip_002.jpg")));
        Assert.True(service.CanUndo);

        service.Undo();

        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], FilesIn(photos.Folder));
        Assert.Equal(pixel, await File.ReadAllBytesAsync(Path.Combine(photos.Folder, "c.jpg")));
        Assert.False(service.CanUndo);
    }

    [Fact]
    public async Task UndoIsRefusedWhenARenamedFileChanged()
    {
        var (photos, service, plan) = await ThreeRenamedPhotosAsync();
        using var _ = photos;
        service.Apply(plan);
        // Appending text changes a renamed file, so Undo refuses and leaves all three new names
        // and the undo record in place.
        await File.AppendAllTextAsync(Path.Combine(photos.Folder, "Trip_002.jpg"), "edited");

        var error = Assert.Throws<IOException>(() => service.Undo());

        Assert.Contains("changed after renaming", error.Message);
        Assert.Equal(["Trip_001.jpg", "Trip_002.jpg", "Trip_003.jpg"], FilesIn(photos.Folder));
        Assert.True(service.CanUndo);
    }

    [Fact]
    public async Task AnInterruptedRenameIsRecoveredToTheOriginalNames()
    {
        var (photos, service, plan) = await ThreeRenamedPhotosAsync();
        using var _ = photos;

        // The app stops after the first photo got its new name, and again as it starts putting the names back.
        var error = Assert.Throws<IOException>(() => service.Apply(plan, new Interruption("Renaming 2", "Restoring")));

        // Apply's error points the user to recovery, the pending record remains, and the first
        // renamed file stays on disk; a further Apply is refused until Recover runs.
        Assert.Contains("Recover", error.Message);
        Assert.True(service.HasPending);
        Assert.Contains("Trip_001.jpg", FilesIn(photos.Folder));
        Assert.Contains("Recover the interrupted rename", Assert.Throws<InvalidOperationException>(() => service.Apply(plan)).Message);

        // A new service over the same data root runs Recover and returns the original paths it
        // restored; the first service then sees no pending state and nothing to undo.
        var restored = new RenameService(photos.DataRoot).Recover();

        // The restored paths match the plan's original photo paths, compared in sorted order.
        Assert.Equal(plan.Rows.Select(r => r.Photo.Path).Order(), restored.Order());
        Assert.Equal(["a.jpg", "b.jpg", "c.jpg"], FilesIn(photos.Folder));
        Assert.False(service.HasPending);
        Assert.False(service.CanUndo);
    }

    [Fact]
    public void PhotosAreOrderedBySortKeyDirectionAndCamera()
    {
        using var photos = new TestPhotos();
        Photo[] shots =
        [
            Shot(photos, "img10.jpg", "2024-01-01 09:00", "Nikon", TimeSpan.FromHours(-5)),
            Shot(photos, "img2.jpg", "2024-01-01 11:00", "Canon"),
            Shot(photos, "img1.jpg", "2024-01-01 10:00", "Nikon", TimeSpan.FromHours(2))
        ];
        shots[0].Times["tag:XMP-xmp:MetadataDate"] = new(new DateTime(2025, 1, 3));
        shots[1].Times["tag:XMP-xmp:MetadataDate"] = new(new DateTime(2025, 1, 1));
        shots[2].Times["tag:XMP-xmp:MetadataDate"] = new(new DateTime(2025, 1, 2));
        string[] Order(RenameOptions options) => RenamePlanner.Build(shots, options).Rows.Select(r => r.OriginalName).ToArray();

        // By default the local capture time is sorted ascending and offsets are ignored: 09:00,
        // 10:00, 11:00.
        Assert.Equal(["img10.jpg", "img1.jpg", "img2.jpg"], Order(new()));
        Assert.Equal(["img2.jpg", "img1.jpg", "img10.jpg"], Order(new() { Descending = true }));
        // In one time zone: 09:00 -05:00 is 14:00 UTC, 10:00 +02:00 is 08:00 UTC, 11:00 with the assumed +01:00 is 10:00 UTC.
        Assert.Equal(["img1.jpg", "img2.jpg", "img10.jpg"], Order(new() { NormalizeOffsets = true, AssumedOffset = TimeSpan.FromHours(1) }));
        // The filename key compares the numbers within names, so img2 sorts before img10.
        Assert.Equal(["img1.jpg", "img2.jpg", "img10.jpg"], Order(new() { SortKey = "filename" }));
        Assert.Equal(["img10.jpg", "img2.jpg", "img1.jpg"], Order(new() { SortKey = "filename", Descending = true }));
        // Sorting by camera puts the Canon photo first, then the two Nikon photos, img10 before
        // img1.
        Assert.Equal(["img2.jpg", "img10.jpg", "img1.jpg"], Order(new() { SortKey = "camera" }));
        // Canon img2 comes first, then Nikon img1 at 10:00 before img10 at 09:00, so within the
        // camera group the times run newest first.
        Assert.Equal(["img2.jpg", "img1.jpg", "img10.jpg"], Order(new() { GroupByCamera = true, Descending = true }));
        // Any tag key can serve as the sort key; the metadata dates set above put img2, img1 and
        // img10 in that order.
        Assert.Equal(["img2.jpg", "img1.jpg", "img10.jpg"], Order(new() { SortKey = "tag:XMP-xmp:MetadataDate" }));
    }

    [Fact]
    public void PhotosWithoutTheSortTimeFollowTheMissingTimePolicy()
    {
        using var photos = new TestPhotos();
        var undated = Shot(photos, "scan.jpg");
        undated.Times["fileModified"] = new(new DateTime(2024, 1, 1, 9, 30, 0));
        Photo[] shots = [undated, Shot(photos, "b.jpg", "2024-01-01 10:00"), Shot(photos, "a.jpg", "2024-01-01 09:00")];

        // Under the default policy an undated photo goes last even when sorting descending, and
        // its row is flagged Missing.
        var last = RenamePlanner.Build(shots, new() { Descending = true });
        Assert.Equal(["b.jpg>Photos_001.jpg", "a.jpg>Photos_002.jpg", "scan.jpg>Photos_003.jpg"], Names(last));
        Assert.Equal([false, false, true], last.Rows.Select(r => r.Missing));

        // FileModified uses the scan's 09:30 file time, which places it between the 09:00 and
        // 10:00 photos.
        var fileDate = RenamePlanner.Build(shots, new() { MissingTime = MissingTimePolicy.FileModified });
        Assert.Equal(["a.jpg>Photos_001.jpg", "scan.jpg>Photos_002.jpg", "b.jpg>Photos_003.jpg"], Names(fileDate));
        Assert.DoesNotContain(fileDate.Rows, r => r.Missing || r.Excluded);

        // Exclude keeps the scan under its own name and path, so only two rows change and the plan
        // can still be applied.
        var excluded = RenamePlanner.Build(shots, new() { MissingTime = MissingTimePolicy.Exclude });
        Assert.Equal(["a.jpg>Photos_001.jpg", "b.jpg>Photos_002.jpg", "scan.jpg>scan.jpg"], Names(excluded));
        Assert.True(excluded.Rows[2].Excluded);
        Assert.Equal(undated.Path, excluded.Rows[2].TargetPath);
        Assert.Equal(2, excluded.Rows.Count(r => r.Changes));
        Assert.True(excluded.CanApply);
    }

    [Fact]
    public void EachNumberStyleFormsTheNameFromBaseNameSeparatorAndNumber()
    {
        using var photos = new TestPhotos();
        Photo[] shots = [Shot(photos, "x.JPG", "2024-01-01 09:00"), Shot(photos, "y.heic", "2024-01-01 10:00")];
        string[] Names(RenameOptions options) => RenamePlanner.Build(shots, options).Rows.Select(r => r.NewName).ToArray();
        // Numbering starts at 8 and steps by 5, so the second photo gets 13, padded to four
        // digits; each extension keeps its original case.
        var numbering = new RenameOptions { Start = 8, Step = 5, Digits = 4, Separator = "-", BaseName = "Rome" };

        Assert.Equal(["Rome-0008.JPG", "Rome-0013.heic"], Names(numbering));
        Assert.Equal(["0008-Rome.JPG", "0013-Rome.heic"], Names(numbering with { Style = NumberStyle.Prefix }));
        Assert.Equal(["Rome (0008).JPG", "Rome (0013).heic"], Names(numbering with { Style = NumberStyle.Parentheses }));
        Assert.Equal(["0008.JPG", "0013.heic"], Names(numbering with { Style = NumberStyle.SequenceOnly, BaseName = "" }));
        Assert.Equal(["2024 Rome #0008.JPG", "2024 Rome #0013.heic"],
            Names(numbering with { Style = NumberStyle.Custom, Template = "2024 {name} #{n}" }));
        // The colon in the base name becomes a dash, and the defaults give an underscore separator
        // and three digits.
        Assert.Equal(["Day 1- Rome_001.JPG", "Day 1- Rome_002.heic"], Names(new() { BaseName = "Day 1: Rome" }));
    }

    [Fact]
    public void WhatTheRenameWouldRefuseIsReportedAndBlocksApplying()
    {
        using var photos = new TestPhotos();
        Photo[] shots = [Shot(photos, "a.jpg", "2024-01-01 09:00"), Shot(photos, "b.jpg", "2024-01-01 10:00")];
        RenamePlan Plan(RenameOptions options, params Photo[] more) => RenamePlanner.Build([.. shots, .. more], options);

        // Every invalid setting here is reported together, digits first, then the step, then the
        // base name, and any error blocks applying.
        var options = Plan(new() { BaseName = " ", Digits = 0, Step = 0 });
        Assert.Equal(["Digits must be a number from 1 to 10.", "Count by cannot be zero, or every image would get the same number.",
            "Enter a base name for the new filenames."], options.Errors);
        Assert.False(options.CanApply);
        // A custom template without {n} is reported even when the other settings are valid.
        Assert.Equal(["The custom template needs {n} where the number goes."],
            Plan(new() { Style = NumberStyle.Custom, Template = "{name}" }).Errors);

        // The template "{name}.{n}" gives names beginning with con., which are reported as
        // reserved, and every row is marked.
        var reserved = Plan(new() { BaseName = "con", Style = NumberStyle.Custom, Template = "{name}.{n}" });
        Assert.Equal(["That filename is reserved by Windows: con.001.jpg", "That filename is reserved by Windows: con.002.jpg"], reserved.Errors);
        Assert.All(reserved.Rows, r => Assert.True(r.HasError));

        // The excluded photo keeps its name PHOTOS_002.jpg, which matches b.jpg's planned
        // Photos_002.jpg when case is ignored, so both rows are marked and the plan is blocked.
        var same = Plan(new() { MissingTime = MissingTimePolicy.Exclude }, Shot(photos, "PHOTOS_002.jpg"));
        Assert.Equal(["Two images would get the same name: Photos_002.jpg"], same.Errors);
        Assert.Equal([false, true, true], same.Rows.Select(r => r.HasError));
        Assert.False(same.CanApply);

        // A file written into the folder but left out of the batch already holds a planned name;
        // the plan reports it, and RenameService.Apply refuses the plan.
        photos.Photo("Photos_001.jpg");
        var taken = Plan(new());
        Assert.Equal(["A file outside this batch already has this name: Photos_001.jpg"], taken.Errors);
        Assert.False(taken.CanApply);
        Assert.Throws<InvalidOperationException>(() => new RenameService(photos.DataRoot).Apply(taken));
    }
}
