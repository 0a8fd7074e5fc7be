/*
 * Tests of date repair. Each test reads real photos through TestPhotos and builds a
 * DateRepairResult with PhotoDateRepair.Build. It then checks which files got an edit for the
 * capture tag and which were listed as skipped with a reason, and some tests apply the edits and
 * read the photos back. The last test calls FromFilename on names alone.
 */
namespace RenameAndReorder.Core.Tests;

public class DateRepairTests
{
    /// <summary>
    /// Every repair in these tests writes to this single target key, and the Value helper looks
    /// edits up by it.
    /// </summary>
    const string Taken = "Composite:SubSecDateTimeOriginal";

    [Fact]
    public async Task DatesFromFilenamesAreWrittenOnlyIntoPhotosMissingThem()
    {
        using var photos = new TestPhotos();
        var missing = photos.Photo("IMG_20240718_143025.jpg");
        var dated = photos.Photo("IMG_20240718_150000.jpg", "ExifIFD:DateTimeOriginal=2020:01:01 00:00:00");
        var unnamed = photos.Photo("holiday.jpg");
        var assets = await photos.ReadAsync(missing, dated, unnamed);

        // Filename mode parses 2024-07-18 14:30:25 from the first name. The second photo already
        // has a capture time, so it is skipped even though its name also parses, and holiday.jpg
        // has no date in its name.
        var result = PhotoDateRepair.Build(assets, new DateRepairOptions(DateRepairMode.Filename, [Taken]));

        Assert.Equal(Path.GetFullPath(missing), result.Files.Single().Path);
        Assert.Contains("holiday.jpg · source timestamp is missing or ambiguous", result.Skipped);
        Assert.Contains("IMG_20240718_150000.jpg · existing timestamps kept, or no existing time to preserve", result.Skipped);
        var written = (await photos.ApplyAsync(result.Files)).Single();
        Assert.Equal(new DateTime(2024, 7, 18, 14, 30, 25), written.Capture!.Local);
        // The skipped photo is read again to show that its stored 2020 time was left untouched on
        // disk.
        Assert.Equal(new DateTime(2020, 1, 1), (await photos.ReadAsync(dated)).Capture!.Local);
    }

    [Fact]
    public async Task EachModeTakesItsDateFromTheRightPlaceAndKeepsTheRestOfTheTime()
    {
        using var photos = new TestPhotos();
        var a = photos.Photo("a.jpg", "ExifIFD:DateTimeOriginal=2024:05:06 07:08:09", "ExifIFD:OffsetTimeOriginal=+02:00",
            "ExifIFD:CreateDate=2023:03:03 03:03:03");
        var b = photos.Photo("b.jpg");
        var c = photos.Photo("c.jpg", "ExifIFD:CreateDate=2022:02:02 12:00:00");
        var changed = new DateTime(2021, 2, 3, 4, 5, 6, DateTimeKind.Local);
        File.SetLastWriteTime(b, changed);
        // Assets are read in the order b, c, a, and the sequence check below shows the numbering
        // does not follow this order.
        var assets = await photos.ReadAsync(b, c, a);
        DateRepairResult Build(DateRepairMode mode, bool missingOnly, PhotoTime? start = null, decimal interval = 1, string source = Taken) =>
            PhotoDateRepair.Build(assets, new DateRepairOptions(mode, [Taken], missingOnly, start, interval, source));
        static string? Value(DateRepairResult result, string name) =>
            result.Files.SingleOrDefault(f => Path.GetFileName(f.Path) == name)?.Edits.Single(e => e.Key == Taken).Value;

        // With missingOnly set, b, which has no capture time, is filled from its last write time,
        // while a already has one and gets no edit.
        var modified = Build(DateRepairMode.FileModified, true);
        var offset = TimeZoneInfo.Local.GetUtcOffset(changed);
        // The expected offset is the machine's local offset on that date, written as a sign then
        // hh:mm, so the check holds in any time zone.
        Assert.Equal("2021:02:03 04:05:06" + (offset < TimeSpan.Zero ? "-" : "+") + offset.Duration().ToString(@"hh\:mm"), Value(modified, "b.jpg"));
        Assert.Null(Value(modified, "a.jpg"));

        // CalendarDate swaps only the date, so a keeps 07:08:09 and its +02:00 offset. b has no
        // time to keep and is skipped, and c, whose only time is a creation date, gets no edit
        // either.
        var calendar = Build(DateRepairMode.CalendarDate, false, new PhotoTime(new DateTime(2025, 1, 2)));
        Assert.Equal("2025:01:02 07:08:09+02:00", Value(calendar, "a.jpg"));
        Assert.Single(calendar.Files);
        Assert.Contains("b.jpg · existing timestamps kept, or no existing time to preserve", calendar.Skipped);

        // Worked sequence with a 1.5 s interval from 10:00:00: a gets the start, b comes 1.5 s
        // later and c 3 s later. Only a carries an offset, because only a already had one.
        var sequence = Build(DateRepairMode.Sequence, false, new PhotoTime(new DateTime(2024, 1, 1, 10, 0, 0)), 1.5m);
        Assert.Equal("2024:01:01 10:00:00+02:00", Value(sequence, "a.jpg"));
        Assert.Equal("2024:01:01 10:00:01.5", Value(sequence, "b.jpg"));
        Assert.Equal("2024:01:01 10:00:03", Value(sequence, "c.jpg"));

        // CopyField copies the creation date into the capture tag. c is filled, a is left alone
        // because missingOnly is set and it already has a capture time, and b has no creation date
        // to copy.
        var copied = Build(DateRepairMode.CopyField, true, source: "Composite:SubSecCreateDate");
        Assert.Equal("2022:02:02 12:00:00", Value(copied, "c.jpg"));
        Assert.Null(Value(copied, "a.jpg"));
        Assert.Contains("b.jpg · source timestamp is missing or ambiguous", copied.Skipped);
        // Without missingOnly, a is overwritten with its creation date and keeps its own +02:00
        // offset.
        Assert.Equal("2023:03:03 03:03:03+02:00", Value(Build(DateRepairMode.CopyField, false, source: "Composite:SubSecCreateDate"), "a.jpg"));

        // These options are refused: no target tags, a calendar date with no start, a source that
        // is not a time field, and a negative interval.
        Assert.Throws<ArgumentException>(() => PhotoDateRepair.Build(assets, new DateRepairOptions(DateRepairMode.Filename, [])));
        Assert.Throws<ArgumentException>(() => Build(DateRepairMode.CalendarDate, false));
        Assert.Throws<ArgumentException>(() => Build(DateRepairMode.CopyField, true, source: "XMP-dc:Title"));
        Assert.Throws<ArgumentException>(() => Build(DateRepairMode.Sequence, false, new PhotoTime(DateTime.Today), -1));
    }

    [Fact]
    public void FilenameDatesMustBeCompleteAndUnambiguous()
    {
        // A date split by dashes and dots is read as well as a run of digits.
        Assert.Equal(new PhotoTime(new DateTime(2024, 7, 18, 14, 30, 25)), PhotoDateRepair.FromFilename("2024-07-18 14.30.25.jpg"));
        // Two timestamps in one name are accepted when they agree.
        Assert.Equal(new PhotoTime(new DateTime(2024, 7, 18, 14, 30, 25)), PhotoDateRepair.FromFilename("PXL_20240718-143025_20240718143025.jpg"));
        // Two timestamps that disagree give null rather than a choice between them.
        Assert.Null(PhotoDateRepair.FromFilename("IMG_20240101_101010_20240202_101010.jpg"));
        // Month 13 is not a real date, so nothing is returned.
        Assert.Null(PhotoDateRepair.FromFilename("IMG_20241318_101010.jpg"));
        // An extra leading digit makes the date run nine digits long, which is refused rather than
        // trimmed.
        Assert.Null(PhotoDateRepair.FromFilename("IMG_120240718_143025.jpg"));
    }
}
