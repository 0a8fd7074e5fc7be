/*
 * Tests of GPS work: writing one GeoPosition to a photo, loading GPX tracks, finding a position on
 * a track at a given time, and planning GPS edits for several photos by their capture times. Gpx
 * and Point build small GPX files in the test folder and GpxTrack.Load reads them. At interpolates
 * within one segment and refuses gaps longer than allowed, and Plan turns the matches into
 * FileEditPlan lists that TestPhotos applies.
 */
using System.Xml;

namespace RenameAndReorder.Core.Tests;

public class LocationTests
{
    /// <summary>
    /// Writes the body to a file in the test folder. A body starting with a track segment is
    /// wrapped in a GPX 1.1 root and track, while any other body is written as given so that bad
    /// roots can be tested.
    /// </summary>
    static string Gpx(TestPhotos photos, string name, string body)
    {
        var path = Path.Combine(photos.Folder, name);
        File.WriteAllText(path, !body.StartsWith("<trkseg") ? body : $"<gpx xmlns=\"http://www.topografix.com/GPX/1/1\"><trk>{body}</trk></gpx>");
        return path;
    }

    /// <summary>
    /// Formats through the invariant culture so coordinates and elevation always use a decimal
    /// point, and leaves the elevation element out when ele is null.
    /// </summary>
    static string Point(double lat, double lon, string time, double? ele = null) => FormattableString.Invariant(
        $"<trkpt lat=\"{lat}\" lon=\"{lon}\">{(ele is null ? "" : "<ele>" + ele.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) + "</ele>")}<time>{time}</time></trkpt>");

    [Fact]
    public async Task OnePositionIsWrittenToAPhotoWithItsReferencesAndHeightBelowSeaLevel()
    {
        using var photos = new TestPhotos();
        var path = photos.Photo("a.jpg");
        var photo = await photos.ReadAsync(path);
        // A negative latitude and a negative altitude test the south reference and a height below
        // sea level.
        var position = new GeoPosition(-33.8568, 151.2153, -5);

        var written = (await photos.ApplyAsync([new FileEditPlan(path, position.Edits(photo))])).Single();

        // The signs become references: south for the negative latitude and east for the positive
        // longitude.
        Assert.Equal("S", written.Get("GPS:GPSLatitudeRef"));
        Assert.Equal("E", written.Get("GPS:GPSLongitudeRef"));
        var read = GeoPosition.FromPhoto(written)!;
        Assert.Equal(-33.8568, read.Latitude, 9);
        Assert.Equal(151.2153, read.Longitude, 9);
        Assert.Equal(-5, read.Altitude);
        // Latitude 91 lies outside ±90 and a NaN altitude cannot be written, so both are refused
        // when the edits are built.
        Assert.Throws<ArgumentException>(() => new GeoPosition(91, 0).Edits());
        Assert.Throws<ArgumentException>(() => new GeoPosition(0, 0, double.NaN).Edits());
    }

    [Fact]
    public void BadGpxFilesAreRefused()
    {
        using var photos = new TestPhotos();
        // The root is kml rather than gpx, which is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => GpxTrack.Load(Gpx(photos, "kml.gpx", "<kml><trkseg>" + Point(1, 2, "2024-01-01T10:00:00Z") + "</trkseg></kml>")));
        // Every point here is unusable, so the file is refused: one time has no zone, one latitude
        // is 95, and one latitude is not a number.
        Assert.Throws<ArgumentException>(() => GpxTrack.Load(Gpx(photos, "untimed.gpx",
            "<trkseg>" + Point(1, 2, "2024-01-01T10:00:00") + Point(95, 2, "2024-01-01T10:00:00Z") + "<trkpt lat=\"x\" lon=\"2\"><time>2024-01-01T10:00:00Z</time></trkpt></trkseg>")));
        // A document type with an entity declaration makes the XML reader throw rather than expand
        // the entity.
        Assert.Throws<XmlException>(() => GpxTrack.Load(Gpx(photos, "entity.gpx", "<!DOCTYPE gpx [<!ENTITY x \"y\">]><gpx>&x;</gpx>")));
        Assert.Throws<XmlException>(() => GpxTrack.Load(Gpx(photos, "broken.gpx", "<gpx><trk>")));
    }

    [Fact]
    public void TrackPositionsAreInterpolatedWithinASegmentButNotAcrossGapsOrSegments()
    {
        using var photos = new TestPhotos();
        // Segment one has points at 10:00, 10:02 and 10:30 UTC. Segment two has 11:00 UTC (12:00
        // at +01:00) at longitude 179.9 and 12:00 UTC at -179.9, so it crosses the 180th meridian.
        var track = GpxTrack.Load(Gpx(photos, "walk.gpx",
            "<trkseg>" + Point(10, 19.998, "2024-01-01T10:00:00Z", 0) + Point(10, 20, "2024-01-01T10:02:00Z", 20) + Point(11, 20, "2024-01-01T10:30:00Z") + "</trkseg>" +
            "<trkseg>" + Point(12, 179.9, "2024-01-01T12:00:00+01:00") + Point(12, -179.9, "2024-01-01T12:00:00Z") + "</trkseg>"));
        var gap = TimeSpan.FromMinutes(5);
        DateTimeOffset At(string time) => DateTimeOffset.Parse(time);

        Assert.Equal(5, track.Points.Count);
        // 10:01 is halfway between the first two points, giving longitude 19.999 and altitude 10,
        // halfway between 0 and 20.
        var middle = track.At(At("2024-01-01T10:01:00Z"), gap)!;
        Assert.Equal(10, middle.Latitude, 9);
        Assert.Equal(19.999, middle.Longitude, 9);
        Assert.Equal(10, middle.Altitude!.Value, 9);
        // 12:02 at +02:00 is 10:02 UTC, exactly the second point, so that point's values come back
        // unchanged.
        Assert.Equal(new GeoPosition(10, 20, 20), track.At(At("2024-01-01T12:02:00+02:00"), gap));
        // 10:10 falls in the 28-minute gap between 10:02 and 10:30, longer than the 5 minutes
        // allowed, while a one-hour limit lets it through.
        Assert.Null(track.At(At("2024-01-01T10:10:00Z"), gap));
        Assert.NotNull(track.At(At("2024-01-01T10:10:00Z"), TimeSpan.FromHours(1)));
        // 10:40 lies between the end of segment one and the start of segment two, and even a
        // two-hour limit does not join them.
        Assert.Null(track.At(At("2024-01-01T10:40:00Z"), TimeSpan.FromHours(2)));
        Assert.Null(track.At(At("2024-01-01T09:59:00Z"), gap));
        // 11:30 is halfway along segment two. Going the short way east across the meridian puts
        // the midpoint at 180, which may come out with either sign.
        Assert.Equal(180, Math.Abs(track.At(At("2024-01-01T11:30:00Z"), TimeSpan.FromHours(2))!.Longitude), 9);
        // A zero gap limit is refused.
        Assert.Throws<ArgumentException>(() => track.At(At("2024-01-01T10:01:00Z"), TimeSpan.Zero));
    }

    [Fact]
    public async Task ATrackPlanWritesGpsToMatchedPhotosAndKeepsExistingCoordinatesWhenAsked()
    {
        using var photos = new TestPhotos();
        var track = GpxTrack.Load(Gpx(photos, "walk.gpx",
            "<trkseg>" + Point(50, 8, "2024-06-01T08:00:00Z", 100) + Point(50.02, 8.02, "2024-06-01T08:20:00Z", 120) + "</trkseg>"));
        // 10:05 at +02:00 is 08:05 UTC, a quarter of the way along the 20-minute track.
        var zoned = photos.Photo("zoned.jpg", "ExifIFD:DateTimeOriginal=2024:06:01 10:05:00", "ExifIFD:OffsetTimeOriginal=+02:00");
        var unzoned = photos.Photo("unzoned.jpg", "ExifIFD:DateTimeOriginal=2024:06:01 08:09:30");
        var located = photos.Photo("located.jpg", "ExifIFD:DateTimeOriginal=2024:06:01 10:09:30", "ExifIFD:OffsetTimeOriginal=+02:00",
            "GPS:GPSLatitude=1", "GPS:GPSLatitudeRef=N", "GPS:GPSLongitude=2", "GPS:GPSLongitudeRef=E");
        var undated = photos.Photo("undated.jpg");
        var assets = await photos.ReadAsync(zoned, unzoned, located, undated);
        var gap = TimeSpan.FromMinutes(30);

        // No offset is given for photos without one, no time shift is applied, the gap limit is 30
        // minutes, and existing coordinates are kept.
        var plan = track.Plan(assets, null, TimeSpan.Zero, gap, true);

        Assert.Equal([Path.GetFullPath(zoned)], plan.Files.Select(f => f.Path));
        string Note(LocationPlan p, string name) => p.Matches.Single(m => Path.GetFileName(m.Path) == name).Note;
        Assert.Equal("Capture time has no UTC offset; choose its camera offset", Note(plan, "unzoned.jpg"));
        Assert.Equal("Kept existing coordinates", Note(plan, "located.jpg"));
        Assert.Equal("No capture timestamp", Note(plan, "undated.jpg"));
        var written = (await photos.ApplyAsync(plan.Files)).Single();
        var position = GeoPosition.FromPhoto(written)!;
        // A quarter of the way gives 50 + 0.02/4 = 50.005, 8 + 0.02/4 = 8.005, and 100 + 20/4 =
        // 105 metres.
        Assert.Equal(50.005, position.Latitude, 6);
        Assert.Equal(8.005, position.Longitude, 6);
        Assert.Equal(105, position.Altitude!.Value, 6);

        // Unzoned times are now read as UTC and every time is moved 30 s later. Both the unzoned
        // 08:09:30 and the located 10:09:30+02:00 land on 08:10, halfway along, so latitude 50.01,
        // and the existing coordinates are replaced.
        var replacing = track.Plan(assets, TimeSpan.Zero, TimeSpan.FromSeconds(30), gap, false);
        Assert.Equal(["unzoned.jpg", "located.jpg"], replacing.Files.Select(f => Path.GetFileName(f.Path)).Skip(1));
        Assert.Equal("50.01", replacing.Files[1].Edits.Single(e => e.Key == "GPS:GPSLatitude").Value);
        Assert.Equal("50.01", replacing.Files[2].Edits.Single(e => e.Key == "GPS:GPSLatitude").Value);
        // A camera offset of 90.5 minutes is refused.
        Assert.Throws<ArgumentException>(() => track.Plan(assets, TimeSpan.FromMinutes(90.5), TimeSpan.Zero, gap, true));
    }
}
