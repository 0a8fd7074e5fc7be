/*
 * Tests the camera time-correction planners. Each planner turns per-camera corrections, or matched
 * anchor moments, into per-file edits of the capture and stored time fields. The tests check the
 * edited values, skipped counts, reported corrections and the exact refusal messages. The first
 * test writes photo files, applies the plan through metadata transactions and reads the files
 * back. The other tests build PhotoAsset values in memory and inspect only the returned plans. How
 * SmartSyncLanguage reads entered corrections and words durations is checked alongside.
 */
using System.Text.Json;

namespace RenameAndReorder.Core.Tests;

public class CameraSyncTests
{
    /// <summary>
    /// Plans built with these two fields carry their edits under Composite:SubSecDateTimeOriginal
    /// and Composite:SubSecCreateDate, the keys that After reads.
    /// </summary>
    static readonly string[] CaptureAndStored = [CameraSyncPlanner.TimeFields[0], CameraSyncPlanner.TimeFields[1]];

    /// <summary>
    /// No file exists at the path. The camera string serves as both manual camera id and serial
    /// number, and a null time becomes an empty string, which the undated cases below count on to
    /// be skipped or refused.
    /// </summary>
    static PhotoAsset Asset(string name, string camera, string? captured, string? stored = null) => new()
    {
        Path = Path.Combine(Path.GetTempPath(), name),
        ManualCameraId = camera,
        Values = new(StringComparer.OrdinalIgnoreCase)
        {
            ["IFD0:Model"] = JsonSerializer.SerializeToElement("Model " + camera),
            ["ExifIFD:SerialNumber"] = JsonSerializer.SerializeToElement(camera),
            ["ExifIFD:DateTimeOriginal"] = JsonSerializer.SerializeToElement(captured ?? ""),
            ["ExifIFD:CreateDate"] = JsonSerializer.SerializeToElement(stored ?? "")
        }
    };

    /// <summary>
    /// Single fails the test if the photo has no file in the plan or that field has no edit.
    /// </summary>
    static string After(SyncPlan plan, PhotoAsset photo, string field) =>
        plan.Files.Single(f => f.Path == photo.Path).Edits.Single(e => e.Key == field).Value;

    [Fact]
    public async Task ChosenCorrectionsMoveEachNonMainCamerasSavedTimesByExactlyThatAmount()
    {
        using var photos = new TestPhotos();
        var main = photos.Photo("main.jpg", "IFD0:Model=Alpha", "ExifIFD:SerialNumber=111",
            "ExifIFD:DateTimeOriginal=2024:06:01 12:00:00", "ExifIFD:CreateDate=2024:06:01 12:00:00");
        var second = photos.Photo("second.jpg", "IFD0:Model=Beta", "ExifIFD:SerialNumber=222",
            "ExifIFD:DateTimeOriginal=2024:06:01 13:02:03", "ExifIFD:SubSecTimeOriginal=25", "ExifIFD:OffsetTimeOriginal=+02:00",
            "ExifIFD:CreateDate=2024:06:01 13:02:03");
        var undated = photos.Photo("undated.jpg", "IFD0:Model=Beta", "ExifIFD:SerialNumber=222");
        var assets = await photos.ReadAsync(main, second, undated);
        var cameraByPath = assets.ToDictionary(p => p.Path, p => p.CameraId);
        // The true argument makes the correction negative: 1 hour 2 minutes 3 seconds earlier is
        // -3723.
        var correction = SmartSyncLanguage.ManualCorrection(true, 1, 2, 3);

        var plan = SmartSyncEditPlanner.Build(assets, cameraByPath,
            new Dictionary<string, double> { [assets[1].CameraId] = correction, [assets[0].CameraId] = 0 }, assets[0].CameraId, CaptureAndStored);
        var transactions = new MetadataTransactions(photos.DataRoot, photos.Tool);
        await transactions.ApplyAsync(await transactions.PrepareAsync(plan.Files, "Camera sync"));

        // Only the second photo changes: the main camera has a zero correction and the undated
        // Beta photo is skipped.
        Assert.Equal(Path.GetFullPath(second), Assert.Single(plan.Files).Path);
        Assert.Equal(1, plan.Skipped);
        Assert.Contains(plan.Corrections, c => c.CameraId == "Beta · 222" && c.ChangedFiles == 1 && c.OffsetSeconds == -3723);
        var read = await photos.ReadAsync(main, second);
        Assert.Equal(assets[0].Capture, read[0].Capture);
        // 13:02:03.25 less 1:02:03 is 12:00:00.25, and both the sub-seconds and the +02:00 offset
        // survive the rewrite.
        Assert.Equal(new PhotoTime(new DateTime(2024, 6, 1, 12, 0, 0, 250), TimeSpan.FromHours(2)), read[1].Capture);
        // The stored time moves by the same amount, from 13:02:03 to 12:00:00.
        Assert.Equal(new DateTime(2024, 6, 1, 12, 0, 0), read[1].Time("ExifIFD:CreateDate")!.Local);
    }

    [Fact]
    public void ChosenCorrectionsAreRefusedOnTheMainCameraOrWhenNotFiniteOrForUnsupportedFields()
    {
        var main = Asset("a.jpg", "A", "2024:01:01 10:00:00");
        var other = Asset("b.jpg", "B", "2024:01:01 10:00:00", "2024:01:01 09:00:00");
        var photos = new[] { main, other };
        var byPath = photos.ToDictionary(p => p.Path, p => p.CameraId);
        SyncPlan Plan(double a, double b, params string[] fields) =>
            SmartSyncEditPlanner.Build(photos, byPath, new Dictionary<string, double> { ["A"] = a, ["B"] = b }, "A", fields);

        // Half a second on camera B shows up as a .5 fraction on both fields.
        var plan = Plan(0, 0.5, CaptureAndStored);
        Assert.Equal("2024:01:01 10:00:00.5", After(plan, other, "Composite:SubSecDateTimeOriginal"));
        Assert.Equal("2024:01:01 09:00:00.5", After(plan, other, "Composite:SubSecCreateDate"));
        // A zero correction on every camera changes no file.
        Assert.Empty(Plan(0, 0, CaptureAndStored).Files);
        // Any nonzero correction on the main camera A is refused.
        Assert.Throws<ArgumentException>(() => Plan(5, 10, CaptureAndStored));
        Assert.Throws<ArgumentException>(() => Plan(0, double.NaN, CaptureAndStored));
        Assert.Throws<ArgumentException>(() => Plan(0, double.PositiveInfinity, CaptureAndStored));
        // A bare field outside the supported list is refused, and so are an empty field list, a
        // blank main camera id and a correction as large as 1e15 seconds.
        Assert.Throws<ArgumentException>(() => Plan(0, 10, "ExifIFD:DateTimeOriginal"));
        Assert.Throws<ArgumentException>(() => Plan(0, 10));
        Assert.Throws<ArgumentException>(() => SmartSyncEditPlanner.Build(photos, byPath, new Dictionary<string, double> { ["B"] = 1 }, " ", CaptureAndStored));
        Assert.Throws<ArgumentException>(() => Plan(0, 1e15, CaptureAndStored));
    }

    [Fact]
    public void ManualCorrectionsAndDurationsReadAsPeopleEnterAndSayThem()
    {
        // The first argument marks the time as earlier, so 1 hour 2 minutes 3 seconds becomes
        // -3723.
        Assert.Equal(-3723, SmartSyncLanguage.ManualCorrection(true, 1, 2, 3));
        // 8784 hours (366 × 24) is the largest hour count accepted, and minutes and seconds must
        // each be 0 to 59; the loop's values just outside these ranges throw.
        Assert.Equal(8784 * 3600 + 59 * 60 + 59, SmartSyncLanguage.ManualCorrection(false, 8784, 59, 59));
        Assert.Equal(0, SmartSyncLanguage.ManualCorrection(false, 0, 0, 0));
        foreach (var (h, m, s) in new[] { (8785, 0, 0), (-1, 0, 0), (0, 60, 0), (0, 0, 60), (0, 0, -1) })
            Assert.Throws<ArgumentException>(() => SmartSyncLanguage.ManualCorrection(false, h, m, s));

        // FormatDuration drops the sign, leaves out zero parts and keeps one decimal of seconds:
        // 90061.25 is 1 day, 1 hour, 1 minute and 1.25 seconds, shown as 1.3.
        Assert.Equal("1 hour, 2 minutes and 3 seconds", SmartSyncLanguage.FormatDuration(-3723));
        Assert.Equal("1 day, 1 hour, 1 minute and 1.3 seconds", SmartSyncLanguage.FormatDuration(90061.25));
        Assert.Equal("2 minutes", SmartSyncLanguage.FormatDuration(120));
        Assert.Equal("less than a second", SmartSyncLanguage.FormatDuration(0.04));
        Assert.Throws<ArgumentException>(() => SmartSyncLanguage.FormatDuration(double.NaN));
    }

    [Fact]
    public void TwoMatchingMomentsSetEachCamerasOffsetAndOptionalDrift()
    {
        var a1 = Asset("a1.jpg", "A", "2024:01:01 10:00:00");
        var a2 = Asset("a2.jpg", "A", "2024:01:01 12:00:00");
        var b1 = Asset("b1.jpg", "B", "2024:01:01 09:59:00", "2024:01:01 09:59:00");
        var b2 = Asset("b2.jpg", "B", "2024:01:01 11:57:00");
        var bMiddle = Asset("b3.jpg", "B", "2024:01:01 10:58:00+01:00");
        var bUndated = Asset("b4.jpg", "B", null);
        var photos = new[] { a1, a2, b1, b2, bMiddle, bUndated };
        var cameras = new[] { new CameraCalibration("A", a1, a2), new CameraCalibration("B", b1, b2) };

        // Offset only: B's first anchor reads 09:59 where A's reads 10:00, so every dated B photo
        // moves 60 s later, including b1's stored time.
        var offset = CameraSyncPlanner.Build(photos, cameras, "A", CaptureAndStored, false, false);
        Assert.Equal("2024:01:01 11:58:00", After(offset, b2, "Composite:SubSecDateTimeOriginal"));
        Assert.Equal("2024:01:01 10:00:00", After(offset, b1, "Composite:SubSecCreateDate"));
        // bMiddle keeps its +01:00 suffix; the 60 s is added to its recorded local time.
        Assert.Equal("2024:01:01 10:59:00+01:00", After(offset, bMiddle, "Composite:SubSecDateTimeOriginal"));
        Assert.DoesNotContain(offset.Files, f => f.Path == a1.Path || f.Path == a2.Path);
        // The undated B photo is the one skipped, and the reference camera A's photos are left
        // alone.
        Assert.Equal(1, offset.Skipped);
        var b = offset.Corrections.Single(c => c.CameraId == "B");
        // Minimum and maximum shift are both 60 because the offset is constant and no drift is
        // reported.
        Assert.Equal((3, 60d, null, 60d, 60d), (b.ChangedFiles, b.OffsetSeconds, b.DriftPpm, b.MinimumShiftSeconds, b.MaximumShiftSeconds));

        // B's clock loses 2 minutes in 118: its correction grows from 60 s at the first moment to 180 s at the second.
        var drift = CameraSyncPlanner.Build(photos, cameras, "A", CaptureAndStored, true, false);
        // B's anchors are 7080 s apart against A's 7200 s, so the correction rises by 120 s across
        // B's span, and b2 moves 180 s, to 12:00.
        Assert.Equal("2024:01:01 12:00:00", After(drift, b2, "Composite:SubSecDateTimeOriginal"));
        // bMiddle is 3540 s after b1, halfway through B's span, so it moves 60 + 60 = 120 s, from
        // 10:58 to 11:00.
        Assert.Equal("2024:01:01 11:00:00+01:00", After(drift, bMiddle, "Composite:SubSecDateTimeOriginal"));
        b = drift.Corrections.Single(c => c.CameraId == "B");
        Assert.Equal(60, b.MinimumShiftSeconds);
        // Compared to 6 decimal places so tiny floating-point differences still pass.
        Assert.Equal(180, b.MaximumShiftSeconds, 6);
        // The drift is 120 / 7080 = 1/59 of B's elapsed time, about 16,949 ppm, which is above the
        // 1% named in the warning.
        Assert.Equal(1_000_000d / 59, b.DriftPpm!.Value, 3);
        Assert.Contains(drift.Warnings, w => w.StartsWith("B: more than 1% clock drift."));
    }

    [Fact]
    public void TwoMatchingMomentsAreRefusedWhenTheGroupsOrAnchorsCannotSupportThem()
    {
        // Only the A photos carry a UTC offset, so the offsets case below fails on b1.
        var a1 = Asset("a1.jpg", "A", "2024:01:01 10:00:00+01:00");
        var a2 = Asset("a2.jpg", "A", "2024:01:01 12:00:00+01:00");
        var b1 = Asset("b1.jpg", "B", "2024:01:01 09:59:00");
        var b2 = Asset("b2.jpg", "B", "2024:01:01 11:58:00");
        var undated = Asset("b3.jpg", "B", null);
        var photos = new[] { a1, a2, b1, b2, undated };
        // Each case is built to break one rule, and the whole message is compared, so rewording a
        // message or changing which check fires first fails these assertions.
        void Refused(string message, CameraCalibration[] cameras, bool drift = false, bool offsets = false, string reference = "A", params string[] fields) =>
            Assert.Equal(message, Assert.Throws<ArgumentException>(() =>
                CameraSyncPlanner.Build(photos, cameras, reference, fields.Length > 0 ? fields : CaptureAndStored, drift, offsets)).Message);

        Refused("At least two camera groups are needed.", [new("A", a1)]);
        Refused("Camera groups must have distinct names.", [new("A", a1), new("A", a2)]);
        Refused("Choose a reference camera.", [new("A", a1), new("B", b1)], reference: "C");
        Refused("Unsupported synchronization field.", [new("A", a1), new("B", b1)], fields: "ExifIFD:DateTimeOriginal");
        // a2 belongs to camera A but is given as B's anchor.
        Refused("An anchor image does not belong to its camera group.", [new("A", a1), new("B", a2)]);
        Refused("b3.jpg has no capture time. Choose another reference image.", [new("A", a1), new("B", undated)]);
        Refused("b1.jpg has no UTC offset. Use recorded camera times or set the missing offsets first.", [new("A", a1), new("B", b1)], offsets: true);
        Refused("Choose a second moment for the reference camera.", [new("A", a1), new("B", b1, b2)], drift: true);
        // Anchors in reversed order are refused for the reference camera here and for B two lines
        // below.
        Refused("The second reference moment must be later than the first.", [new("A", a2, a1), new("B", b1, b2)], drift: true);
        Refused("Choose a second moment for B.", [new("A", a1, a2), new("B", b1)], drift: true);
        Refused("The second moment for B must be later than the first.", [new("A", a1, a2), new("B", b2, b1)], drift: true);
    }
}
