/*
 * Builds metadata edit plans and exports copies of previewed photos. Copy plans take chosen fields
 * from one source photo and give every other target the same list of Set or Remove edits. Privacy
 * plans remove a category of fields from each photo's own keys. Fields are sorted into categories
 * by the tag after the first colon, checked against three tag sets. Export first checks the
 * preview's hashes and the destination. It then copies each file through a temporary file whose
 * hash is verified before it is moved into place.
 */
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>Shared privacy wording and Fill-missing-or-Copy recipes.</summary>
public static class MetadataBatchRecipes
{
    public const string PrivacyLimitations = "This removes supported fields in the selected category, not every trace of metadata. Unknown tags, protected maker notes, embedded previews and visible image contents may still reveal information. Review the exact changes. Camera make/model, orientation and color profiles are retained.";

    /// <summary>Descriptive, ownership, location and rating fields that can be copied safely.</summary>
    public static IReadOnlyList<MetadataField> CopyableFields(PhotoAsset source) => FieldCatalog.All
        .Where(field => IsCopyable(field) && source.Values.ContainsKey(field.Key))
        .OrderBy(f => f.Key, StringComparer.OrdinalIgnoreCase)
        .ToArray();
    /// <summary>
    /// A field is copyable only if its key starts with one of five group prefixes, compared
    /// case-sensitively, and its tag is descriptive, ownership, location, Rating, RatingPercent or
    /// Label. For example, "XMP-dc:Subject" passes through its "XMP-" prefix and the Subject tag,
    /// while "MakerNotes:OwnerName" fails on its prefix.
    /// </summary>
    public static bool IsCopyable(MetadataField field)
    { var tag=Tag(field.Key); return (field.Key.StartsWith("IFD0:",StringComparison.Ordinal)||field.Key.StartsWith("ExifIFD:",StringComparison.Ordinal)||field.Key.StartsWith("GPS:",StringComparison.Ordinal)||field.Key.StartsWith("IPTC:",StringComparison.Ordinal)||field.Key.StartsWith("XMP-",StringComparison.Ordinal)) && (Descriptive.Contains(tag)||Ownership.Contains(tag)||IsLocation(field.Key)||tag is "Rating" or "RatingPercent" or "Label"); }

    /// <summary>Reviewed edits that populate only targets that are empty, unreadable or missing. They never overwrite or erase.</summary>
    public static IReadOnlyList<FileEditPlan> CopyFrom(PhotoAsset source,IReadOnlyList<PhotoAsset> targets,IEnumerable<string> keys,bool skipMissing=true)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Keys are de-duplicated case-insensitively, so "IPTC:City" and "iptc:city" count as one
        // field.
        var selected=keys.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if(selected.Length==0) throw new ArgumentException("Select at least one metadata field to copy.");
        string[] gpsPosition={"GPS:GPSLatitude","GPS:GPSLatitudeRef","GPS:GPSLongitude","GPS:GPSLongitudeRef"};
        // The four position keys move together: selecting any one adds all four. The source must
        // have all four non-blank or all four blank. With latitude and its ref set but longitude
        // missing, the call throws rather than copying half a coordinate.
        if(selected.Any(k=>gpsPosition.Contains(k,StringComparer.OrdinalIgnoreCase))) { bool complete=gpsPosition.All(k=>!string.IsNullOrWhiteSpace(source.Get(k))),cleared=gpsPosition.All(k=>string.IsNullOrWhiteSpace(source.Get(k))); if(!complete&&!cleared) throw new ArgumentException("The source has incomplete GPS coordinates. Use the location editor to set a complete location first."); selected=selected.Concat(gpsPosition).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }
        string[] gpsAltitude={"GPS:GPSAltitude","GPS:GPSAltitudeRef"};
        // Altitude and its ref follow the same all-or-nothing rule as the position keys.
        if(selected.Any(k=>gpsAltitude.Contains(k,StringComparer.OrdinalIgnoreCase))) { bool complete=gpsAltitude.All(k=>!string.IsNullOrWhiteSpace(source.Get(k))),cleared=gpsAltitude.All(k=>string.IsNullOrWhiteSpace(source.Get(k))); if(!complete&&!cleared) throw new ArgumentException("The source has an incomplete GPS altitude reference. Use the location editor to set a complete altitude first."); selected=selected.Concat(gpsAltitude).Distinct(StringComparer.OrdinalIgnoreCase).ToArray(); }

        var edits=new List<MetadataEdit>();
        foreach(var key in selected)
        {
            // Keys added by the GPS groups are checked here as well, so each of them must also be
            // in the field catalog.
            var meta=FieldCatalog.Find(key)??throw new ArgumentException("This field cannot be copied: "+key);
            if(!IsCopyable(meta)) throw new ArgumentException("Copy supports descriptive, ownership, location and rating fields. Camera-specific and rendering fields are preserved.");
            // A value counts as missing when the key is absent, JSON null or undefined, or an
            // empty string. By default the field is skipped; with skipMissing false it becomes a
            // Remove edit for every target.
            if(!source.Values.TryGetValue(key,out var value)||value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null||(value.ValueKind==JsonValueKind.String&&string.IsNullOrEmpty(value.GetString())))
            { if(!skipMissing) edits.Add(new MetadataEdit(key,EditMode.Remove,"")); continue; }
            MetadataEdit edit;
            // List fields carry their items in ListValues with an empty scalar value. A list that
            // is empty after ReadList drops blank items follows the same skip-or-remove rule as a
            // missing value.
            if(meta.IsList) { var values=ReadList(source,key); if(values.Count==0) { if(skipMissing) continue; edits.Add(new MetadataEdit(key,EditMode.Remove,"")); continue; } edit=new MetadataEdit(key,EditMode.Set,"") { ListValues=values }; }
            else { if(value.ValueKind is JsonValueKind.Array or JsonValueKind.Object) throw new ArgumentException("This structured value cannot be copied safely: "+key); edit=new MetadataEdit(key,EditMode.Set,PhotoAsset.Display(value)); }
            // If Validate throws on any edit, the whole call fails and no plans are returned.
            edit.Validate();
            edits.Add(edit);
        }
        // Targets are compared by full path ignoring case. This drops the source and any duplicate
        // paths. Each remaining target gets its own array of the same edits, and no target's
        // current values are read here. If every field was skipped, the result is empty.
        return targets.Where(p=>!string.Equals(Path.GetFullPath(p.Path),Path.GetFullPath(source.Path),StringComparison.OrdinalIgnoreCase)).DistinctBy(p=>Path.GetFullPath(p.Path),StringComparer.OrdinalIgnoreCase).Select(p=>new FileEditPlan(p.Path,edits.ToArray())).Where(p=>p.Edits.Count>0).ToArray();
    }
    /// <summary>
    /// The Id values are the profile strings that PrivacyPlans and MatchesPrivacy accept;
    /// "personal" is the union of the other three.
    /// </summary>
    public static IReadOnlyList<MetadataPrivacyProfile> PrivacyProfiles { get; } = new[]
    {
        new MetadataPrivacyProfile("location","Location information","GPS coordinates, supported place names, addresses and location identifiers."),
        new MetadataPrivacyProfile("identity","Ownership & device identifiers","Supported creator, contact, credit, copyright, owner and device serial-number fields."),
        new MetadataPrivacyProfile("descriptive","Titles, captions & keywords","Supported titles, descriptions, comments, keywords and named-person fields."),
        new MetadataPrivacyProfile("personal","All three categories","Combine location, ownership/device identifiers and descriptive fields.")
    };
    /// <summary>One independent preview per selected photo and its own supported fields; never copies another photo's values.</summary>
    public static IReadOnlyList<FileEditPlan> PrivacyPlans(IReadOnlyList<PhotoAsset> targets,string profile,bool includeUnchanged=false)
    {
        // Profile ids are matched exactly and case-sensitively, so "Location" is rejected.
        if(!PrivacyProfiles.Any(p=>p.Id==profile)) throw new ArgumentException("Choose a supported privacy category.");
        // Each photo is planned only from its own keys that are in the catalog and match the
        // profile, and each such key becomes a Remove edit. Duplicate paths are dropped ignoring
        // case, comparing paths as given. Photos with nothing to remove are left out unless
        // includeUnchanged is set.
        return targets.DistinctBy(p=>p.Path,StringComparer.OrdinalIgnoreCase).Select(p=>new FileEditPlan(p.Path,p.Values.Keys.Where(key=>FieldCatalog.Find(key)!=null&&MatchesPrivacy(key,profile)).Select(key=>new MetadataEdit(key,EditMode.Remove,"")).ToArray())).Where(p=>includeUnchanged||p.Edits.Count>0).ToArray();
    }
    public static bool MatchesPrivacy(string key,string profile)
    {
        // Unlike IsCopyable, no group prefix is needed here. Identity also matches any tag
        // containing SerialNumber. Creator address tags are in both Ownership and Location, so
        // "XMP-iptcCore:CreatorCity" matches both the identity and the location profiles.
        string tag=Tag(key);bool location=IsLocation(key),identity=Ownership.Contains(tag)||tag.Contains("SerialNumber",StringComparison.OrdinalIgnoreCase)||tag is "CameraID" or "OwnerID" or "LensSerialNumber",descriptive=Descriptive.Contains(tag);
        // An unrecognised profile matches nothing.
        return profile switch{"location"=>location,"identity"=>identity,"descriptive"=>descriptive,"personal"=>location||identity||descriptive,_=>false};
    }
    /// <summary>
    /// All three sets hold bare tag names and are matched case-insensitively against Tag(key).
    /// </summary>
    readonly static HashSet<string> Descriptive=new(StringComparer.OrdinalIgnoreCase){ "Title","ObjectName","Headline","ImageDescription","Description","Caption-Abstract","UserComment","Comment","XPComment","XPTitle","XPSubject","XPKeywords","Keywords","Subject","HierarchicalSubject","PersonInImage","PersonInImageWDetailsPersonName","RegionName","RegionPersonDisplayName","Event","Instructions","SpecialInstructions" };
    readonly static HashSet<string> Ownership=new(StringComparer.OrdinalIgnoreCase){ "Artist","Creator","Author","XPAuthor","AuthorsPosition","By-line","By-lineTitle","Credit","Copyright","CopyrightNotice","Rights","UsageTerms","WebStatement","Marked","OwnerName","CameraOwnerName","CopyrightOwnerName","LicensorName","LicensorEmail","LicensorURL","CreatorWorkEmail","CreatorWorkTelephone","CreatorWorkURL","CreatorAddress","CreatorCity","CreatorRegion","CreatorPostalCode","CreatorCountry" };
    readonly static HashSet<string> Location=new(StringComparer.OrdinalIgnoreCase){ "Location","LocationShownLocationName","LocationCreatedLocationName","LocationShownCity","LocationCreatedCity","LocationShownSublocation","LocationCreatedSublocation","LocationShownProvinceState","LocationCreatedProvinceState","LocationShownCountryName","LocationCreatedCountryName","LocationShownCountryCode","LocationCreatedCountryCode","LocationShownWorldRegion","LocationCreatedWorldRegion","LocationShownLocationId","LocationCreatedLocationId","City","Sub-location","Sublocation","Province-State","State","Country","Country-PrimaryLocationName","Country-PrimaryLocationCode","CountryCode","CountryName","WorldRegion","LocationID","LocationName","Latitude","Longitude","Altitude","CreatorAddress","CreatorCity","CreatorRegion","CreatorPostalCode","CreatorCountry" };
    /// <summary>
    /// Returns an empty list for an absent or null value. A scalar is treated as a one-item list.
    /// Nested arrays or objects, or null items, throw instead of being flattened. Items are
    /// converted with PhotoAsset.Display, and items whose text is empty are dropped.
    /// </summary>
    public static IReadOnlyList<string> ReadList(PhotoAsset photo,string key) { if(!photo.Values.TryGetValue(key,out var value)||value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return Array.Empty<string>(); var values=value.ValueKind==JsonValueKind.Array?value.EnumerateArray().ToArray():new[]{value}; if(values.Any(v=>v.ValueKind is JsonValueKind.Array or JsonValueKind.Object or JsonValueKind.Undefined or JsonValueKind.Null)) throw new ArgumentException("This structured list cannot be changed safely: "+key); return values.Select(PhotoAsset.Display).Where(v=>v.Length>0).ToArray(); }
    /// <summary>
    /// Besides the Location set, this matches any key in the "GPS:" group, ignoring case, and any
    /// tag containing "GPS". For example, "Composite:GPSPosition" counts as location.
    /// </summary>
    static bool IsLocation(string key)=>key.StartsWith("GPS:",StringComparison.OrdinalIgnoreCase)||Tag(key).Contains("GPS",StringComparison.OrdinalIgnoreCase)||Location.Contains(Tag(key));
    /// <summary>
    /// Takes the text after the first colon. For a key with no colon, IndexOf gives -1 and the
    /// slice starts at 0, so "Title" stays "Title", while "XMP-dc:Title" becomes "Title".
    /// </summary>
    static string Tag(string key)=>key[(key.IndexOf(':')+1)..];
}

/// <summary>Completed, cancelled or failed copied-photo export. Completed files are listed even after a later item fails.</summary>
public sealed record MetadataCopyExportResult(IReadOnlyList<string> CompletedPaths,bool Cancelled,string? Error) { public bool Succeeded=>!Cancelled&&Error is null; }

/// <summary>Hash-guarded export of only the supported metadata differences between the selected photos and one selected/reference photo.</summary>
public static class MetadataCopyExport
{
    /// <summary>
    /// Requires the batch state to be exactly "Preview ready". Changed and unchanged entries are
    /// merged by full path. With no targets, every previewed photo is selected. Every requested
    /// path must have a preview entry with a 64-character original hash, otherwise an IOException
    /// asks for a fresh preview.
    /// </summary>
    public static IReadOnlyList<MetadataBatchEntry> SelectedEntries(MetadataBatch batch,IReadOnlyList<PhotoAsset>? targets=null)
    {
        if(batch.State!="Preview ready") throw new InvalidOperationException("Prepare an exact preview before exporting copies.");
        var known=batch.Entries.Concat(batch.UnchangedEntries).ToDictionary(e=>Path.GetFullPath(e.Path),StringComparer.OrdinalIgnoreCase);
        var paths=targets is null?known.Keys.ToArray():targets.Select(p=>Path.GetFullPath(p.Path)).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if(paths.Length==0) throw new ArgumentException("Select at least one photo to export.");
        return paths.Select(path=>known.TryGetValue(path,out var e)&&e.OriginalHash.Length==64?e:throw new IOException("A selected photo is missing its preview hash. Build a fresh preview.")).ToArray();
    }
    /// <summary>
    /// Failures and cancellation are caught and reported in the result rather than thrown. Files
    /// already moved into place stay listed in CompletedPaths.
    /// </summary>
    public static async Task<MetadataCopyExportResult> ExportAsync(MetadataBatch batch,string destination,IReadOnlyList<PhotoAsset>? targets=null,IProgress<string>? progress=null,CancellationToken cancellation=default)
    {
        // temporary holds the current unfinished copy, so the finally block can delete it after a
        // failure or cancellation.
        var completed=new List<string>();string? temporary=null;bool cancelled=false;string? error=null;
        try
        {
            var entries=SelectedEntries(batch,targets);var folder=ValidateDestination(destination);
            // Entries with edits export their staged file, checked against EditedHash. All others
            // export the original file, checked against OriginalHash.
            var changed=batch.Entries.Select(e=>e.Id).ToHashSet(StringComparer.Ordinal);
            var outputs=entries.Select(e=>Path.Combine(folder,Path.GetFileName(e.Path))).ToArray();
            // Outputs keep their source file names in one folder, so two photos called
            // IMG_0001.jpg from different folders stop the export before anything is written.
            if(outputs.Distinct(StringComparer.OrdinalIgnoreCase).Count()!=outputs.Length) throw new IOException("Selected photos share a filename. Rename them first or export each group into a separate folder.");
            var reserved=entries.Select(e=>Path.GetFullPath(e.Path)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // An output may not replace a selected source or any existing file or folder. This is
            // checked for every item before the first copy.
            foreach(var output in outputs) if(reserved.Contains(output)||File.Exists(output)||Directory.Exists(output)) throw new IOException("A destination already exists. Choose an empty folder or another destination: "+Path.GetFileName(output));
            // Every source hash, and every staged hash for changed entries, is verified before any
            // file is written, so a stale preview fails with nothing exported.
            foreach(var entry in entries){cancellation.ThrowIfCancellationRequested();if(await MetadataTransactions.HashAsync(entry.Path,cancellation)!=entry.OriginalHash) throw new IOException("A source photo changed after preview. Build a fresh preview: "+Path.GetFileName(entry.Path));if(changed.Contains(entry.Id)&&(await MetadataTransactions.HashAsync(entry.Staged,cancellation))!=entry.EditedHash) throw new IOException("An edited preview copy changed. Build a fresh preview.");}
            for(int index=0;index<entries.Count;index++)
            {cancellation.ThrowIfCancellationRequested();ValidateDestination(folder);var entry=entries[index];var from=changed.Contains(entry.Id)?entry.Staged:entry.Path;var expected=changed.Contains(entry.Id)?entry.EditedHash:entry.OriginalHash;progress?.Report($"Saving reviewed copies · {(index+1):N0} / {entries.Count:N0}");
                // The original is re-hashed even when the staged file is exported, since the
                // staged copy is only valid for the original it was made from.
                if(await MetadataTransactions.HashAsync(entry.Path,cancellation)!=entry.OriginalHash) throw new IOException("A source photo changed while exporting: "+Path.GetFileName(entry.Path));
                // A new GUID name, together with FileMode.CreateNew below, means the temporary
                // file never replaces an existing file.
                temporary=Path.Combine(folder,".exif-copy-"+Guid.NewGuid().ToString("N")+".tmp");
                // Flush(true) asks the OS to write the data to disk before the copy is hashed and
                // moved.
                await using(var source=new FileStream(from,FileMode.Open,FileAccess.Read,FileShare.Read,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan))await using(var target=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,128*1024,FileOptions.Asynchronous|FileOptions.SequentialScan)){await source.CopyToAsync(target,cancellation);await target.FlushAsync(cancellation);target.Flush(true);}
                // The written copy must hash to the verified preview value before it can become an
                // output.
                if(await MetadataTransactions.HashAsync(temporary,cancellation)!=expected) throw new IOException("A copy did not match its verified preview.");
                // The source is checked once more after copying, so a change made during the copy
                // rejects this item.
                if(await MetadataTransactions.HashAsync(entry.Path,cancellation)!=entry.OriginalHash) throw new IOException("A source photo changed while exporting: "+Path.GetFileName(entry.Path));
                cancellation.ThrowIfCancellationRequested();ValidateDestination(folder);
                // The temporary file gets the entry's saved creation and write times before it is
                // renamed. File.Move without overwrite throws if the output appeared in the
                // meantime. temporary is cleared only after a successful move, so finally will not
                // delete a finished output.
                File.SetCreationTimeUtc(temporary,entry.CreationUtc);File.SetLastWriteTimeUtc(temporary,entry.LastWriteUtc);File.Move(temporary,outputs[index]);temporary=null;completed.Add(outputs[index]);
            }
        }
        catch(OperationCanceledException) { cancelled=true; }
        catch(Exception ex) { error=ex.Message; }
        finally{if(temporary!=null&&File.Exists(temporary)){try{File.Delete(temporary);}catch(Exception ex){error=(error is null?"":error+"\n")+"An incomplete temporary copy could not be removed: "+temporary+"\n"+ex.Message;}}}
        return new MetadataCopyExportResult(completed,cancelled,error);
    }
    static string ValidateDestination(string destination)
    {
        var full=Path.GetFullPath(destination);
        // Any path segment named .ExifExpert is rejected, ignoring case and trailing spaces or
        // dots, so "photos/.ExifExpert./x" is refused too.
        if(full.Replace('\\','/').Split('/').Any(p=>p.TrimEnd(' ','.').Equals(".ExifExpert",StringComparison.OrdinalIgnoreCase))) throw new IOException("Choose a destination outside the hidden photo backup folders.");
        var directory=new DirectoryInfo(full);if(!directory.Exists) throw new DirectoryNotFoundException("Choose an existing folder for the copies.");
        // The folder and each of its parents up to the root are checked, so a link anywhere above
        // the destination is refused.
        for(var current=directory;current!=null;current=current.Parent) {if((current.Attributes&FileAttributes.ReparsePoint)!=0) throw new IOException("Choose a destination in a normal folder rather than a symbolic link or junction.");}
        return full;
    }
}
