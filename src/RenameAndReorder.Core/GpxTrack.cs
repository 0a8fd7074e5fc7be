/*
 * Reads timed fixes from a GPX file, estimates a position at a given instant from neighbouring
 * fixes, and plans location edits for a list of photos; it also decides which app features need
 * Pro. Load parses and filters points, numbers their segments and sorts them by time, and the
 * private constructor then precomputes where segment time spans overlap. At uses those overlaps
 * and the sorted points, and Plan converts each capture time to an instant before calling At.
 * Feature checks flow from ProAccessService through ProFeaturePolicy.
 */
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RenameAndReorder.Core;

public sealed class GpxTrack
{
    /// <summary>
    /// Time intervals, ordered by start, where two or more segments' spans cover the same instants;
    /// At returns no position inside any of them, endpoints included.
    /// </summary>
    readonly IReadOnlyList<(DateTimeOffset Start, DateTimeOffset End)> overlaps;
    public IReadOnlyList<TrackPoint> Points { get; }

    GpxTrack(IReadOnlyList<TrackPoint> points)
    {
        Points = points;
        // Each segment with a positive span becomes a +1 event at its first time and a -1 event at
        // its last, and events at the same instant are grouped so they are summed together.
        var events = points.GroupBy(p=>p.Segment)
            .Select(g=>(Start:g.Min(p=>p.Time),End:g.Max(p=>p.Time)))
            .Where(r=>r.End>r.Start)
            .SelectMany(r=>new[]{(r.Start,1),(r.End,-1)})
            .OrderBy(e=>e.Item1).GroupBy(e=>e.Item1).OrderBy(g=>g.Key);
        var ranges=new List<(DateTimeOffset,DateTimeOffset)>();int count=0;DateTimeOffset? start=null;
        // The running count is checked before adding this group's sum, so a range runs from the
        // previous event time to this one. Example: A 10:00–10:30 and B 10:20–10:40 give counts 1,
        // 2, 1, 0 and the range 10:20–10:30; if B instead starts at 10:30, the -1 and +1 cancel
        // there and no range is recorded.
        foreach(var group in events){if(count>1&&start.HasValue&&group.Key>start.Value)ranges.Add((start.Value,group.Key));count+=group.Sum(e=>e.Item2);start=group.Key;}
        overlaps=ranges;
    }

    public static GpxTrack Load(string path)
    {
        // The file size is checked before parsing, and the reader's character cap below uses the
        // same limit.
        if(new FileInfo(path).Length>32L*1024*1024)throw new ArgumentException("Choose a GPX file smaller than 32 MB.");
        // DTDs are rejected and no resolver is set, so no external entity is fetched while
        // reading.
        using var reader=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null,MaxCharactersInDocument=32L*1024*1024});
        var document=XDocument.Load(reader);
        if(document.Root?.Name.LocalName!="gpx")throw new ArgumentException("This file is not a GPX track.");
        var points=new List<TrackPoint>();int segment=0;
        // Elements are matched by local name, so GPX namespaces are ignored and trkseg elements
        // are found at any depth.
        foreach(var seg in document.Descendants().Where(x=>x.Name.LocalName=="trkseg"))
        {
            DateTimeOffset? lastSegmentTime=null;
            foreach(var point in seg.Elements().Where(x=>x.Name.LocalName=="trkpt"))
            {
                string Value(string name)=>point.Elements().FirstOrDefault(x=>x.Name.LocalName==name)?.Value??"";
                var time=Value("time");
                // A fix needs a time ending in Z or an explicit offset, so a zone-less time is
                // never read in the machine's time zone; failing fixes are skipped, not reported.
                if(!Regex.IsMatch(time,@"(Z|[+-]\d{2}:\d{2})$",RegexOptions.IgnoreCase)||
                   !DateTimeOffset.TryParse(time,System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out var timestamp)||
                   !double.TryParse(point.Attribute("lat")?.Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var lat)||
                   !double.TryParse(point.Attribute("lon")?.Value,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var lon))continue;
                double? altitude=double.TryParse(Value("ele"),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out var alt)?alt:null;
                var position=new GeoPosition(lat,lon,altitude);
                try{position.Validate();}catch(ArgumentException){continue;}
                // Within one trkseg, a time equal to or earlier than the previous fix starts a new
                // segment number, so At never interpolates across that jump.
                if(lastSegmentTime is{} last && timestamp<=last)segment++;
                points.Add(new(timestamp.ToUniversalTime(),position,segment));lastSegmentTime=timestamp;
                // The check follows the add, so the 200,001st accepted fix throws.
                if(points.Count>200000)throw new ArgumentException("Use a track with at most 200,000 timed fixes.");
            }
            segment++;
        }
        if(points.Count==0)throw new ArgumentException("No valid timed GPX track points were found. Points need latitude, longitude, and an explicit UTC time or offset.");
        // OrderBy is stable, so fixes with equal times keep document order.
        return new(points.OrderBy(p=>p.Time).ToArray());
    }

    public GeoPosition? At(DateTimeOffset time,TimeSpan maximumGap)
    {
        if(maximumGap<=TimeSpan.Zero||maximumGap>TimeSpan.FromHours(24))throw new ArgumentException("Track gap must be greater than zero and no longer than 24 hours.");
        // Binary search for the first overlap whose End is at or after the time.
        int low=0,high=overlaps.Count;while(low<high){var mid=low+(high-low)/2;if(overlaps[mid].End<time)low=mid+1;else high=mid;}
        if(low<overlaps.Count&&overlaps[low].Start<=time)return null; // overlapping timelines: drawing order cannot identify the user's intended fix

        // Linear interpolation between the bracketing fixes. Exact equal
        // timestamps are accepted only when their location is the
        // same; otherwise return no match rather than silently choosing a fix.
        int lo=0,hi=Points.Count;
        // Lower bound: lo becomes the first fix at or after the time, or Count.
        while(lo<hi){var mid=lo+(hi-lo)/2;if(Points[mid].Time<time)lo=mid+1;else hi=mid;}
        if(lo<Points.Count&&Points[lo].Time==time)
        {
            var same=Points.Skip(lo).TakeWhile(p=>p.Time==time).ToArray();
            // Fixes sharing the exact time must agree within 1e-7 degrees in latitude and
            // longitude; altitude is taken from the first.
            if(!same.All(p=>Math.Abs(p.Position.Latitude-same[0].Position.Latitude)<1e-7&&Math.Abs(p.Position.Longitude-same[0].Position.Longitude)<1e-7))return null;
            return same[0].Position;
        }
        // The time falls before the first fix or after the last.
        if(lo==0||lo==Points.Count)return null;
        var a=Points[lo-1];var b=Points[lo];var span=b.Time-a.Time;
        // GPX point order is the recorder's drawing order, not proof that timestamps are sorted.
        // Interpolation is only valid when the matching timestamps are unique; otherwise the
        // drawing order could choose one of several locations arbitrarily.
        if((lo>1&&Points[lo-2].Time==a.Time)||(lo+1<Points.Count&&Points[lo+1].Time==b.Time))return null;
        // Fixes from different segments, or further apart than maximumGap, are not bridged.
        if(a.Segment!=b.Segment||span<=TimeSpan.Zero||span>maximumGap)return null;
        var fraction=(time-a.Time).Ticks/(double)span.Ticks;
        // Wraps the longitude difference into [-180, 180) so the shorter way round is used: from
        // 179 to -179 the delta is 2, and at fraction 0.5 the result wraps to -180.
        var deltaLon=(b.Position.Longitude-a.Position.Longitude+540)%360-180;
        double lon=(a.Position.Longitude+deltaLon*fraction+540)%360-180;
        double lat=a.Position.Latitude+(b.Position.Latitude-a.Position.Latitude)*fraction;
        // Altitude is interpolated only when both fixes have one.
        double? alt=a.Position.Altitude is{} aa&&b.Position.Altitude is{} ba?aa+(ba-aa)*fraction:null;
        return new(lat,lon,alt);
    }

    public LocationPlan Plan(IReadOnlyList<PhotoAsset> photos,TimeSpan? missingClockOffset,TimeSpan clockAdjustment,TimeSpan maximumGap,bool skipExisting)
    {
        if(maximumGap<=TimeSpan.Zero||maximumGap>TimeSpan.FromHours(24))throw new ArgumentException("Track gap must be greater than zero and no longer than 24 hours.");
        // A fallback offset must lie within ±14 hours and be a whole number of minutes.
        if(missingClockOffset is{} clock&&(clock.Duration()>TimeSpan.FromHours(14)||clock.Ticks%TimeSpan.TicksPerMinute!=0))throw new ArgumentException("Choose a camera UTC offset within ±14 hours, in whole minutes.");
        if(clockAdjustment.Duration()>TimeSpan.FromDays(365))throw new ArgumentException("The matching clock adjustment must be within one year.");
        var edits=new List<FileEditPlan>();var preview=new List<LocationMatch>();
        foreach(var photo in photos)
        {
            GeoPosition? match=null;string? reason=null;
            // With skipExisting, a photo that already has coordinates is left unmatched, so it
            // gets no edit.
            if(skipExisting&&GeoPosition.FromPhoto(photo) is not null)reason="Kept existing coordinates";
            else if(photo.Capture is not {} time)reason="No capture timestamp";
            else
            {
                // The capture's own offset wins; missingClockOffset is used only when the capture
                // has none.
                TimeSpan? offset=time.Offset??missingClockOffset;
                if(offset is null)reason="Capture time has no UTC offset; choose its camera offset";
                else
                {
                    try
                    {
                        // Unspecified kind lets the DateTimeOffset constructor accept any offset;
                        // clockAdjustment is added after the offset is applied.
                        var local=new DateTimeOffset(DateTime.SpecifyKind(time.Local,DateTimeKind.Unspecified),offset.Value)+clockAdjustment;
                        match=At(local,maximumGap);reason=match is null?"Outside track, across a segment/gap, or ambiguous fixes":"Matched GPX track; coordinates are interpolated estimates";
                    }
                    catch(ArgumentException)
                    {
                        // Out-of-range dates from the constructor or the addition land here,
                        // because ArgumentOutOfRangeException derives from ArgumentException.
                        reason="Capture time or matching adjustment is outside the supported range";
                    }
                }
            }
            preview.Add(new(photo.Path,match,reason));
            // Every photo gets a preview row with its reason, but only matched photos get an edit.
            if(match is not null)edits.Add(new(photo.Path,match.Edits(photo)));
        }
        return new(edits,preview);
    }
}
public static class ProFeaturePolicy
{
    public const string EntitlementId = "exif_data_editor_pro";
    public const string AiCameraMatchingId = "ai_camera_matching";
    public const int PriceUsdCents = 500;
    public const int InitialIncludedSearches = 10;
    public const int RefillPriceUsdCents = 500;
    public const int RefillSearches = 10;
    public const string PriceLabel = "US $5 once";
    /// <summary>
    /// Integer division turns 500 cents into "5".
    /// </summary>
    public static string SearchAllowanceLabel =>
        $"Includes {InitialIncludedSearches} AI searches. Add {RefillSearches} more for US ${RefillPriceUsdCents / 100} whenever you need them.";

    public static bool RequiresPro(PhotoAppFeature feature)
    {
        // Values outside the enum are rejected before the switch; a defined value not listed below
        // also throws.
        if(!Enum.IsDefined(feature))throw new ArgumentOutOfRangeException(nameof(feature), "Unknown features cannot be authorized.");
        return feature switch
        {
            PhotoAppFeature.AiCameraMatching => true,
            PhotoAppFeature.ManualCameraTimes or PhotoAppFeature.RenamePhotos or PhotoAppFeature.PhotoDetails or
            PhotoAppFeature.OtherPhotoTools or PhotoAppFeature.BackupsAndRestore => false,
            _ => throw new ArgumentOutOfRangeException(nameof(feature), "Classify the feature before authorizing access.")
        };
    }
}

public sealed class ProAccessDecision
{
    internal ProAccessDecision(ProAccessState state) => State = state;
    public ProAccessState State { get; }
    /// <summary>
    /// Only free features are usable; any other state blocks use.
    /// </summary>
    public bool CanUse => State == ProAccessState.FreeFeature;
}
public sealed class ProAccessService
{
    /// <summary>
    /// Every Pro feature maps to PurchasesBeingSetUp, so Require throws for it.
    /// </summary>
    public ProAccessDecision Check(PhotoAppFeature feature) =>
        new(ProFeaturePolicy.RequiresPro(feature) ? ProAccessState.PurchasesBeingSetUp : ProAccessState.FreeFeature);
    public void Require(PhotoAppFeature feature)
    {
        if(!Check(feature).CanUse)throw new ProAccessUnavailableException();
    }
}
public sealed class ProAccessUnavailableException() :
    System.InvalidOperationException("Purchases are being set up. You can still adjust camera times yourself for free.");
