/*
 * Tests of batch metadata edits: plain edits, the common fields of CommonMetadata, copying from
 * one photo with MetadataBatchRecipes, sharing copies and their refusals, saved recipes, filters,
 * and the restore and recovery paths of MetadataTransactions. Edits are first turned into a
 * prepared batch whose Changes list each file, key, before value and after value. Applying writes
 * them with backups, discarding drops the batch, and export writes edited copies elsewhere.
 * Several tests follow a batch through its State strings, such as Completed, Discarded, Restored,
 * Needs recovery and Rolled back.
 */
namespace RenameAndReorder.Core.Tests;

public class MetadataEditTests
{
    [Fact]
    public async Task ABatchEditChangesSeveralFieldsOnSeveralPhotosAndSkipsThoseItLeavesAsTheyAre()
    {
        using var photos = new TestPhotos();
        var a = photos.Photo("a.jpg", "XMP-dc:Title=Old", "IFD0:Artist=Ann", "XMP-xmp:Rating=2", "ExifIFD:DateTimeOriginal=2024:01:01 10:00:00");
        var b = photos.Photo("b.jpg", "IFD0:Artist=Bob", "XMP-xmp:Rating=4", "ExifIFD:DateTimeOriginal=2024:01:02 00:30:00");
        var c = photos.Photo("c.jpg", "XMP-dc:Title=Harbour");
        // The same four edits go to every photo: set a title, remove the artist, add 1 to the
        // rating, and move the capture time back 3600 seconds.
        MetadataEdit[] edits =
        [
            new("XMP-dc:Title", EditMode.Set, "Harbour"), new("IFD0:Artist", EditMode.Remove, ""),
            new("XMP-xmp:Rating", EditMode.ShiftNumber, "1"), new("ExifIFD:DateTimeOriginal", EditMode.ShiftTime, "-3600")
        ];
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);

        var batch = await transactions.PrepareAsync([.. new[] { a, b, c }.Select(p => new FileEditPlan(p, edits))], "Harbour set");

        // c already has the title and has no artist, rating or capture time, so nothing would
        // change; it is counted apart as unchanged rather than written.
        Assert.Equal(2, batch.Count);
        Assert.Equal(1, batch.Unchanged);
        Assert.Equal(Path.GetFullPath(c), batch.UnchangedEntries.Single().Path);
        Assert.Contains(batch.Changes, change => change.Path == Path.GetFullPath(a) && change.Key == "IFD0:Artist" && change.Before == "Ann");

        await transactions.ApplyAsync(batch);

        var edited = await photos.ReadAsync(a, b);
        Assert.All(edited, p => Assert.Equal("Harbour", p.Get("XMP-dc:Title")));
        Assert.All(edited, p => Assert.False(p.Values.ContainsKey("IFD0:Artist")));
        Assert.Equal(["3", "5"], edited.Select(p => p.Get("XMP-xmp:Rating")));
        // Moving one hour back turns 10:00 into 09:00, and 00:30 on 2 January into 23:30 on 1
        // January.
        Assert.Equal(["2024:01:01 09:00:00", "2024:01:01 23:30:00"], edited.Select(p => p.Get("ExifIFD:DateTimeOriginal")));
    }

    [Fact]
    public async Task CommonFieldsAddAndRemoveKeywordsAndKeepIptcInStepOnlyWhereAPhotoHasIptc()
    {
        using var photos = new TestPhotos();
        // Repeated assignments give the photo two keywords in both XMP and IPTC.
        var withIptc = photos.Photo("iptc.jpg", "XMP-dc:Subject=beach", "XMP-dc:Subject=dog", "IPTC:Keywords=beach", "IPTC:Keywords=dog");
        var xmpOnly = photos.Photo("xmp.jpg", "XMP-dc:Subject=beach");
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);

        // Keywords are appended and the creator is set for both photos, and the XMP-only photo
        // must not gain IPTC tags.
        var plans = CommonMetadata.Build(await photos.ReadAsync(withIptc, xmpOnly),
            new Dictionary<string, string> { ["keywords"] = "sunset; dog", ["creator"] = "Ann Lee" }, keywordMode: EditMode.AppendList);
        await transactions.ApplyAsync(await transactions.PrepareAsync(plans, "Captions & credits"));

        var added = await photos.ReadAsync(withIptc, xmpOnly);
        // Only sunset is new for the first photo, so it goes after beach and dog, while the
        // XMP-only photo gets sunset then dog, in the order given.
        Assert.Equal(["beach", "dog", "sunset"], MetadataBatchRecipes.ReadList(added[0], "XMP-dc:Subject"));
        Assert.Equal(["beach", "dog", "sunset"], MetadataBatchRecipes.ReadList(added[0], "IPTC:Keywords"));
        // The creator goes to IPTC By-line where IPTC exists, and to the XMP creator and EXIF
        // artist on the other photo.
        Assert.Equal(["Ann Lee"], MetadataBatchRecipes.ReadList(added[0], "IPTC:By-line"));
        Assert.Equal(["beach", "sunset", "dog"], MetadataBatchRecipes.ReadList(added[1], "XMP-dc:Subject"));
        Assert.Equal(["Ann Lee"], MetadataBatchRecipes.ReadList(added[1], "XMP-dc:Creator"));
        Assert.Equal("Ann Lee", added[1].Get("IFD0:Artist"));
        Assert.DoesNotContain(added[1].Values.Keys, key => key.StartsWith("IPTC:"));

        var removal = await transactions.PrepareAsync(CommonMetadata.Build(added,
            new Dictionary<string, string> { ["keywords"] = "dog" }, keywordMode: EditMode.RemoveListItems), "Remove keywords");

        // Removing dog gives three changes, one for each list that held it, ordered by file then
        // key, and each leaves beach and sunset.
        Assert.Equal(
            [("iptc.jpg", "IPTC:Keywords", "beach; sunset"), ("iptc.jpg", "XMP-dc:Subject", "beach; sunset"), ("xmp.jpg", "XMP-dc:Subject", "beach; sunset")],
            removal.Changes.Select(change => (change.FileName, change.Key, change.After)));
        // The removal is only checked in preview and is then discarded.
        transactions.Discard(removal);
    }

    [Fact]
    public async Task AccentedCaptionWrittenToAPhotoThatAlreadyHadIptcReadsBackAsWritten()
    {
        using var photos = new TestPhotos();
        // The photo already has an IPTC field, so the description is also written into IPTC.
        var path = photos.Photo("harbour.jpg", "IPTC:City=Oslo");
        var plans = CommonMetadata.Build([await photos.ReadAsync(path)], new Dictionary<string, string> { ["description"] = "Café at the harbour" });

        // The accented character must survive the IPTC write and read back unchanged.
        Assert.Equal("Café at the harbour", (await photos.ApplyAsync(plans)).Single().Get("IPTC:Caption-Abstract"));
    }

    [Fact]
    public async Task CommonFieldRulesRefuseBadInputAndLeaveIptcOrEmptyKeywordChangesOut()
    {
        using var photos = new TestPhotos();
        PhotoAsset[] targets = [await photos.ReadAsync(photos.Photo("a.jpg", "IPTC:Keywords=dog", "IFD0:Artist=Bob"))];
        IReadOnlyList<FileEditPlan> Build(Dictionary<string, string> values, bool iptc = true, EditMode mode = EditMode.Set, HashSet<string>? keep = null)
            => CommonMetadata.Build(targets, values, iptc, mode, keep);

        // These are refused: no values, an unknown field name, a list field with a time-shift
        // mode, a rating of 6, and a rating that is not a number.
        Assert.Throws<ArgumentException>(() => Build([]));
        Assert.Throws<ArgumentException>(() => Build(new() { ["camera"] = "x" }));
        Assert.Throws<ArgumentException>(() => Build(new() { ["keywords"] = "x" }, mode: EditMode.ShiftTime));
        Assert.Throws<ArgumentException>(() => Build(new() { ["rating"] = "6" }));
        Assert.Throws<ArgumentException>(() => Build(new() { ["rating"] = "two" }));
        // A rating of -1 is accepted and passed on as written.
        Assert.Equal("-1", Build(new() { ["rating"] = "-1" }).Single().Edits.Single().Value);

        // With IPTC turned off, only the XMP keyword list is edited, even though the photo has
        // IPTC keywords.
        Assert.Equal(["XMP-dc:Subject"], Build(new() { ["keywords"] = "cat" }, iptc: false).Single().Edits.Select(e => e.Key));
        // An empty title becomes a removal, in XMP and also in IPTC because the photo has IPTC.
        Assert.Equal([("XMP-dc:Title", EditMode.Remove), ("IPTC:ObjectName", EditMode.Remove)],
            Build(new() { ["title"] = "" }).Single().Edits.Select(e => (e.Key, e.Mode)));
        // Appending an empty keyword list changes nothing, so no plan is made.
        Assert.Empty(Build(new() { ["keywords"] = "" }, mode: EditMode.AppendList));

        // Keeping creator writes the photo's existing artist value into the XMP creator instead of
        // the new value.
        var kept = Build(new() { ["creator"] = "Ann" }, keep: ["creator"]).Single().Edits;
        Assert.Equal(["Bob"], kept.Single(e => e.Key == "XMP-dc:Creator").ListValues);
    }

    [Fact]
    public async Task CopyingDetailsFillsTheOtherPhotosAndLeavesTheSourceAndOtherDetailsAlone()
    {
        using var photos = new TestPhotos();
        // The source has a title, an artist, two keywords, a full GPS position and an ISO value.
        var source = photos.Photo("source.jpg", "XMP-dc:Title=Regatta", "IFD0:Artist=Ann", "XMP-dc:Subject=boat", "XMP-dc:Subject=sea",
            "GPS:GPSLatitude=51.5", "GPS:GPSLatitudeRef=N", "GPS:GPSLongitude=0.12", "GPS:GPSLongitudeRef=W", "ExifIFD:ISO=200");
        var first = photos.Photo("first.jpg", "IFD0:Copyright=Bob");
        var second = photos.Photo("second.jpg");
        var read = await photos.ReadAsync(source, first, second);
        var sourceBytes = await File.ReadAllBytesAsync(source);
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);

        var plans = MetadataBatchRecipes.CopyFrom(read[0], read, ["XMP-dc:Title", "IFD0:Artist", "XMP-dc:Subject", "GPS:GPSLatitude", "IFD0:Copyright"]);
        await transactions.ApplyAsync(await transactions.PrepareAsync(plans, "Copy photo details"));

        // The source is in the target list but gets no plan.
        Assert.Equal([Path.GetFullPath(first), Path.GetFullPath(second)], plans.Select(p => p.Path));
        Assert.Equal(sourceBytes, await File.ReadAllBytesAsync(source));
        foreach (var copy in await photos.ReadAsync(first, second))
        {
            Assert.Equal("Regatta", copy.Get("XMP-dc:Title"));
            Assert.Equal("Ann", copy.Get("IFD0:Artist"));
            Assert.Equal(["boat", "sea"], MetadataBatchRecipes.ReadList(copy, "XMP-dc:Subject"));
            Assert.Equal(["51.5", "N", "0.12", "W"], new[] { "GPS:GPSLatitude", "GPS:GPSLatitudeRef", "GPS:GPSLongitude", "GPS:GPSLongitudeRef" }.Select(copy.Get));
            // ISO was not asked for and is not copied.
            Assert.False(copy.Values.ContainsKey("ExifIFD:ISO"));
        }
        Assert.Equal("Bob", (await photos.ReadAsync(first)).Get("IFD0:Copyright"));
    }

    [Fact]
    public async Task CopyingRefusesIncompleteLocationsAndCameraFieldsAndCanClearWhatTheSourceLacks()
    {
        using var photos = new TestPhotos();
        // The source has a latitude with no longitude, an ISO value and a title.
        var read = await photos.ReadAsync(photos.Photo("source.jpg", "GPS:GPSLatitude=51.5", "GPS:GPSLatitudeRef=N", "ExifIFD:ISO=200", "XMP-dc:Title=Walk"),
            photos.Photo("target.jpg", "IFD0:Artist=Bob"));

        // Among the non-GPS fields only the title is offered for copying, not ISO.
        Assert.Equal(["XMP-dc:Title"], MetadataBatchRecipes.CopyableFields(read[0]).Select(f => f.Key).Where(k => !k.StartsWith("GPS:")));
        // These are refused: no fields, a latitude without a complete position, a camera setting,
        // and a composite value.
        Assert.Throws<ArgumentException>(() => MetadataBatchRecipes.CopyFrom(read[0], read, []));
        Assert.Throws<ArgumentException>(() => MetadataBatchRecipes.CopyFrom(read[0], read, ["GPS:GPSLatitude"]));
        Assert.Throws<ArgumentException>(() => MetadataBatchRecipes.CopyFrom(read[0], read, ["ExifIFD:ISO"]));
        Assert.Throws<ArgumentException>(() => MetadataBatchRecipes.CopyFrom(read[0], read, ["Composite:ImageSize"]));

        // The source has no artist, so by default nothing is planned.
        Assert.Empty(MetadataBatchRecipes.CopyFrom(read[0], read, ["IFD0:Artist"]));
        // With skipMissing off, the repeated target is planned once and the source is left out.
        // The artist the source lacks is removed from the target, while the title is set.
        var clearing = MetadataBatchRecipes.CopyFrom(read[0], [read[1], read[1], read[0]], ["IFD0:Artist", "XMP-dc:Title"], skipMissing: false);
        Assert.Equal([("IFD0:Artist", EditMode.Remove), ("XMP-dc:Title", EditMode.Set)], clearing.Single().Edits.Select(e => (e.Key, e.Mode)));
    }

    [Fact]
    public async Task SharingCopiesLeaveOutLocationsAndKeepTheOriginalsAsTheyWere()
    {
        using var photos = new TestPhotos();
        var located = photos.Photo("walk.jpg", "GPS:GPSLatitude=51.5", "GPS:GPSLatitudeRef=N", "XMP-photoshop:City=London", "IFD0:Artist=Ann");
        var plain = photos.Photo("plain.jpg", "XMP-dc:Title=Plain");
        var originals = new[] { await File.ReadAllBytesAsync(located), await File.ReadAllBytesAsync(plain) };
        var targets = await photos.ReadAsync(located, plain);
        var destination = Directory.CreateDirectory(Path.Combine(photos.Folder, "shared")).FullName;
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);

        // includeUnchanged makes a plan for the photo with no location fields too, so both photos
        // are exported.
        var plans = MetadataBatchRecipes.PrivacyPlans(targets, "location", includeUnchanged: true);
        var batch = await transactions.PrepareAsync(plans, "Prepare for sharing · Location information");
        // The export writes copies into the destination from the batch and the read photos. The
        // batch is then discarded because the originals are not meant to change.
        var result = await MetadataCopyExport.ExportAsync(batch, destination, targets);
        transactions.Discard(batch);

        Assert.True(result.Succeeded, result.Error);
        Assert.Equal([Path.Combine(destination, "walk.jpg"), Path.Combine(destination, "plain.jpg")], result.CompletedPaths);
        var shared = await photos.ReadAsync(result.CompletedPaths[0]);
        Assert.DoesNotContain(shared.Values.Keys, key => key.StartsWith("GPS:") || key == "XMP-photoshop:City");
        Assert.Equal("Ann", shared.Get("IFD0:Artist"));
        // The photo without location fields is copied byte for byte, and neither original changed.
        Assert.Equal(originals[1], await File.ReadAllBytesAsync(result.CompletedPaths[1]));
        Assert.Equal(originals, [await File.ReadAllBytesAsync(located), await File.ReadAllBytesAsync(plain)]);
        Assert.Equal("Discarded", transactions.Load(batch.Id).State);
        // Discarding marks the batch Discarded and deletes the staged copy of the one edited
        // photo.
        Assert.False(File.Exists(batch.Entries.Single().Staged));
    }

    [Fact]
    public async Task ASharingCopyOfAllThreeCategoriesKeepsNoLensSerialWindowsTitleOrGpsTime()
    {
        using var photos = new TestPhotos();
        // The photo holds a lens serial, a Windows title tag, a GPS time and a camera model.
        PhotoAsset[] targets = [await photos.ReadAsync(photos.Photo("walk.jpg", "ExifIFD:LensSerialNumber=L123", "IFD0:XPTitle=Walk", "GPS:GPSTimeStamp=10:20:30", "IFD0:Model=Cam"))];
        var destination = Directory.CreateDirectory(Path.Combine(photos.Folder, "shared")).FullName;
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);

        var batch = await transactions.PrepareAsync(MetadataBatchRecipes.PrivacyPlans(targets, "personal", includeUnchanged: true), "Prepare for sharing · All three categories");
        var result = await MetadataCopyExport.ExportAsync(batch, destination, targets);

        Assert.True(result.Succeeded, result.Error);
        var shared = await photos.ReadAsync(result.CompletedPaths.Single());
        // All three of those tags are gone, while the camera model belongs to no category and
        // stays.
        Assert.DoesNotContain(shared.Values.Keys, key => key is "ExifIFD:LensSerialNumber" or "IFD0:XPTitle" || key.StartsWith("GPS:"));
        Assert.Equal("Cam", shared.Get("IFD0:Model"));
    }

    [Fact]
    public async Task PrivacyCategoriesAndCopyExportRefusals()
    {
        // Location covers GPS and place names, identity covers serial numbers, and descriptive
        // covers keywords. Personal also covers the artist, but the artist is not a location and
        // the camera model is not personal.
        Assert.True(MetadataBatchRecipes.MatchesPrivacy("GPS:GPSLatitude", "location"));
        Assert.True(MetadataBatchRecipes.MatchesPrivacy("XMP-photoshop:City", "location"));
        Assert.True(MetadataBatchRecipes.MatchesPrivacy("ExifIFD:SerialNumber", "identity"));
        Assert.True(MetadataBatchRecipes.MatchesPrivacy("IPTC:Keywords", "descriptive"));
        Assert.True(MetadataBatchRecipes.MatchesPrivacy("IFD0:Artist", "personal"));
        Assert.False(MetadataBatchRecipes.MatchesPrivacy("IFD0:Artist", "location"));
        Assert.False(MetadataBatchRecipes.MatchesPrivacy("IFD0:Model", "personal"));

        using var photos = new TestPhotos();
        var path = photos.Photo("walk.jpg", "IFD0:Artist=Ann");
        var targets = await photos.ReadAsync(path, photos.Photo("plain.jpg"));
        // An unknown category name is refused.
        Assert.Throws<ArgumentException>(() => MetadataBatchRecipes.PrivacyPlans(targets, "everything"));
        var plans = MetadataBatchRecipes.PrivacyPlans(targets, "identity");
        // Only the photo with an artist has an identity field, so the plain photo gets no plan.
        Assert.Equal([Path.GetFullPath(path)], plans.Select(p => p.Path));

        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);
        var batch = await transactions.PrepareAsync(plans, "Prepare for sharing");
        var destination = Directory.CreateDirectory(Path.Combine(photos.Folder, "shared")).FullName;
        // A file is placed where the export would write walk.jpg.
        File.WriteAllText(Path.Combine(destination, "walk.jpg"), "already here");
        // Export is called without the read photos and returns the error text instead of throwing.
        async Task<string?> Export(string folder) => (await MetadataCopyExport.ExportAsync(batch, folder)).Error;

        // Each refusal is checked in turn: an existing file, a folder under .ExifExpert in the
        // photos folder, a folder that does not exist, and a source edited by ExifTool after the
        // preview was made.
        Assert.StartsWith("A destination already exists", await Export(destination));
        Assert.StartsWith("Choose a destination outside", await Export(Directory.CreateDirectory(Path.Combine(photos.Folder, ".ExifExpert", "out")).FullName));
        Assert.StartsWith("Choose an existing folder", await Export(Path.Combine(photos.Folder, "missing")));
        TestPhotos.ExifTool("-overwrite_original", "-IFD0:Artist=Someone else", path);
        Assert.StartsWith("A source photo changed after preview", await Export(Directory.CreateDirectory(Path.Combine(photos.Folder, "empty")).FullName));
        transactions.Discard(batch);
        // Once discarded, the batch can no longer be exported.
        Assert.StartsWith("Prepare an exact preview", await Export(destination));
        // The destination still holds only the file placed there, so no refused export left a copy
        // behind.
        Assert.Equal(["walk.jpg"], Directory.GetFiles(destination).Select(Path.GetFileName));
    }

    [Fact]
    public void SavedRecipesAreListedExportedImportedAndRefusedWhenUnsafe()
    {
        using var photos = new TestPhotos();
        var folder = Path.Combine(photos.DataRoot, "metadata-recipes");
        var store = new MetadataPresetStore(folder);
        var holiday = new MetadataPreset("Holiday", [new("XMP-dc:Subject", EditMode.AppendList, "holiday; family"), new("IFD0:Artist", EditMode.Remove, "")]);
        Assert.Empty(store.List());

        store.Save(holiday);
        store.Save(new MetadataPreset("archive", [new("XMP-xmp:Rating", EditMode.Set, "5")]));
        // Saving under a name that differs only in case and a trailing space replaces the Holiday
        // recipe.
        store.Save(new MetadataPreset("HOLIDAY ", [new("XMP-xmp:Label", EditMode.Set, "Red")]));
        // A file that is not valid JSON is left out of the list rather than stopping it.
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{ not json");
        Assert.Equal(["archive", "HOLIDAY "], store.List().Select(p => p.Name));

        var file = Path.Combine(photos.Folder, "holiday.json");
        MetadataPresetStore.Export(file, holiday);
        // Export followed by Import gives back the same name and edits.
        var imported = MetadataPresetStore.Import(file);
        Assert.Equal(holiday.Name, imported.Name);
        Assert.Equal(holiday.Edits, imported.Edits);

        MetadataEdit title = new("XMP-dc:Title", EditMode.Set, "x");
        // These are refused: export to a file not ending in .json, a blank name, a name with a
        // line break, no edits, the same key twice, a read-only file field, and schema version 2.
        Assert.Throws<ArgumentException>(() => MetadataPresetStore.Export(Path.Combine(photos.Folder, "holiday.txt"), holiday));
        Assert.Throws<ArgumentException>(() => store.Save(new MetadataPreset(" ", [title])));
        Assert.Throws<ArgumentException>(() => store.Save(new MetadataPreset("Two\nlines", [title])));
        Assert.Throws<ArgumentException>(() => store.Save(new MetadataPreset("Empty", [])));
        Assert.Throws<ArgumentException>(() => store.Save(new MetadataPreset("Twice", [title, title with { Value = "y" }])));
        Assert.Throws<ArgumentException>(() => store.Save(new MetadataPreset("Read-only", [new("File:FileName", EditMode.Set, "x")])));
        Assert.Throws<ArgumentException>(() => store.Save(new MetadataPreset("Future", [title]) { SchemaVersion = 2 }));
        // Import refuses an empty file, a JSON null, a later schema version, and a file one byte
        // over MaximumBytes.
        foreach (var content in new[] { "", "null", File.ReadAllText(file).Replace("\"SchemaVersion\": 1", "\"SchemaVersion\": 2"), new string(' ', MetadataPresetStore.MaximumBytes + 1) })
        {
            File.WriteAllText(file, content);
            Assert.Throws<ArgumentException>(() => MetadataPresetStore.Import(file));
        }
    }

    [Fact]
    public async Task FiltersMatchFileNamesCamerasLensesAndSavedDetailsByTextNumberAndDate()
    {
        using var photos = new TestPhotos();
        var read = await photos.ReadAsync(
            photos.Photo("IMG_0001.jpg", "IFD0:Make=Canon", "IFD0:Model=Canon EOS R5", "ExifIFD:ISO=100", "ExifIFD:DateTimeOriginal=2023:12:31 23:00:00", "ExifIFD:LensModel=RF50mm F1.8 STM"),
            photos.Photo("IMG_0002.jpg", "IFD0:Make=NIKON CORPORATION", "IFD0:Model=NIKON Z 6", "ExifIFD:ISO=1600", "ExifIFD:DateTimeOriginal=2024:06:01 12:00:00", "XMP-dc:Title=Beach"),
            photos.Photo("scan.jpg"));
        // Filters each photo with one MetadataFilter and returns the matching file names in read
        // order.
        string[] Matching(string key, FilterOperator operation, string value) => [.. read.Where(new MetadataFilter(key, operation, value).Matches).Select(p => p.FileName)];

        // File names, camera and lens are matched through the $ keys without regard to case.
        Assert.Equal(["IMG_0001.jpg", "IMG_0002.jpg"], Matching("$filename", FilterOperator.Contains, "img_"));
        Assert.Equal(["IMG_0002.jpg"], Matching("$camera", FilterOperator.Contains, "nikon z 6"));
        Assert.Equal(["IMG_0001.jpg"], Matching("$lens", FilterOperator.Equals, "rf50mm f1.8 stm"));
        // NotEquals and DoesNotContain also match scan.jpg, which has no title at all.
        Assert.Equal(["IMG_0001.jpg", "scan.jpg"], Matching("XMP-dc:Title", FilterOperator.NotEquals, "beach"));
        Assert.Equal(["IMG_0001.jpg", "scan.jpg"], Matching("XMP-dc:Title", FilterOperator.DoesNotContain, "EAC"));
        // ISO is compared as a number: 1600 is above 200, although as text it would sort below.
        Assert.Equal(["IMG_0002.jpg"], Matching("ExifIFD:ISO", FilterOperator.GreaterThan, "200"));
        Assert.Equal(["IMG_0001.jpg"], Matching("ExifIFD:ISO", FilterOperator.LessThan, "200"));
        // Dates are compared as dates, whether written in EXIF form or as a plain ISO date.
        Assert.Equal(["IMG_0001.jpg"], Matching("ExifIFD:DateTimeOriginal", FilterOperator.LessThan, "2024:01:01 00:00:00"));
        Assert.Equal(["IMG_0002.jpg"], Matching("ExifIFD:DateTimeOriginal", FilterOperator.GreaterThan, "2024-01-01"));
        Assert.Equal(["IMG_0002.jpg"], Matching("XMP-dc:Title", FilterOperator.Present, ""));
        Assert.Equal(["IMG_0001.jpg", "scan.jpg"], Matching("XMP-dc:Title", FilterOperator.Missing, ""));
        // The description reads as the key, the operator in words, then the value.
        Assert.Equal("ExifIFD:ISO does not contain 5", new MetadataFilter("ExifIFD:ISO", FilterOperator.DoesNotContain, "5").Description);
    }

    [Fact]
    public async Task RestoreStopsWhenAPhotoOrItsBackupChangedAndOnlyACompletedBatchRestores()
    {
        using var photos = new TestPhotos();
        var path = photos.Photo("a.jpg", "XMP-dc:Title=Before");
        var original = await File.ReadAllBytesAsync(path);
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);
        var batch = await transactions.PrepareAsync([new(path, [new("XMP-dc:Title", EditMode.Set, "After")])], "Title");

        // A batch that has not been applied cannot be restored.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transactions.PrepareRestoreAsync(batch.Id));
        await transactions.ApplyAsync(batch);
        var backup = batch.Entries.Single().Backup;
        // Damaging the backup stops the restore. Putting the original bytes back clears that, and
        // then an outside edit to the photo stops it instead.
        File.AppendAllText(backup, "damaged");
        Assert.StartsWith("An original backup is missing or has changed", (await Assert.ThrowsAsync<IOException>(() => transactions.PrepareRestoreAsync(batch.Id))).Message);
        File.WriteAllBytes(backup, original);
        TestPhotos.ExifTool("-overwrite_original", "-XMP-dc:Title=Later", path);
        Assert.StartsWith("This file was edited or replaced after the batch", (await Assert.ThrowsAsync<IOException>(() => transactions.PrepareRestoreAsync(batch.Id))).Message);

        // The failed restores left the outside edit in place.
        Assert.Equal("Later", (await photos.ReadAsync(path)).Get("XMP-dc:Title"));
        var history = transactions.History();
        Assert.Equal("Completed", history.Single(b => b.Id == batch.Id).State);
        // The batch stays Completed, and the two failed restore attempts remain in history as
        // discarded restore batches.
        Assert.Equal(["Discarded", "Discarded"], history.Where(b => b.RestoresBatch == batch.Id).Select(b => b.State));
    }

    [Fact]
    public async Task AnEditInterruptedPartWayIsRecoveredToTheOriginalPhotos()
    {
        using var photos = new TestPhotos();
        string[] paths = [photos.Photo("a.jpg", "XMP-dc:Title=One"), photos.Photo("b.jpg", "XMP-dc:Title=Two")];
        var originals = paths.Select(File.ReadAllBytes).ToArray();
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);
        MetadataEdit edit = new("XMP-dc:Title", EditMode.Set, "Edited");
        var batch = await transactions.PrepareAsync([.. paths.Select(p => new FileEditPlan(p, [edit]))], "Titles");
        // The batch journal lives in the batch's folder under metadata-history.
        var journal = Path.Combine(photos.DataRoot, "metadata-history", batch.Id, "batch.json");
        // The power goes off after the first photo was replaced: the journal is kept as it was then, and nothing runs after.
        var powerCut = new Interruption(message =>
        {
            // The journal is copied as it stands when the second photo is about to be written.
            if (message.StartsWith("Applying verified edits · 2")) File.Copy(journal, journal + ".at-power-cut");
            // Progress messages for verifying and for the first photo pass, and every other
            // message throws, so exactly one photo is replaced.
            return !message.StartsWith("Verifying") && !message.StartsWith("Applying verified edits · 1");
        });

        var error = await Assert.ThrowsAsync<IOException>(() => transactions.ApplyAsync(batch, powerCut));

        // The failure names the recover command, marks the batch Needs recovery, and leaves the
        // first photo edited.
        Assert.Contains("Use History → Recover", error.Message);
        Assert.Equal("Needs recovery", transactions.Load(batch.Id).State);
        Assert.NotEqual(originals[0], File.ReadAllBytes(paths[0]));
        var another = await transactions.PrepareAsync([new(paths[1], [edit])], "Another");
        // While a batch needs recovery, another batch cannot be applied.
        await Assert.ThrowsAsync<IOException>(() => transactions.ApplyAsync(another));
        transactions.Discard(another);
        // Putting the journal back as it was at the cut leaves the batch recorded as Applying, as
        // if the failure handling never ran, and recovery is still reported as needed.
        File.Copy(journal + ".at-power-cut", journal, true);
        Assert.Equal("Applying", transactions.History().Single(b => b.Id == batch.Id).State);
        Assert.True(transactions.NeedsRecovery);

        // Recovery puts both photos back to their original bytes and marks the batch Rolled back,
        // and a second recovery is refused.
        await transactions.RecoverAsync(batch.Id);

        Assert.Equal(originals, paths.Select(File.ReadAllBytes));
        Assert.Equal("Rolled back", transactions.Load(batch.Id).State);
        Assert.False(transactions.NeedsRecovery);
        await Assert.ThrowsAsync<InvalidOperationException>(() => transactions.RecoverAsync(batch.Id));
    }

    /// <summary>
    /// Progress reporter that throws IOException whenever stops returns true, so a test can end an
    /// apply at a chosen step.
    /// </summary>
    sealed class Interruption(Func<string, bool> stops) : IProgress<string>
    {
        public void Report(string value) { if (stops(value)) throw new IOException("The power went off."); }
    }
}
