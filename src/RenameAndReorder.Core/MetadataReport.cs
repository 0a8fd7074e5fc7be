/*
 * Shapes a metadata export as one record per photo, with each value kept as raw JSON.
 */
using System.Text.Json;

namespace RenameAndReorder.Core;

public sealed record MetadataReportPhoto(string Id, string FileName, string Path,
    IReadOnlyDictionary<string, JsonElement> Metadata);

public sealed record MetadataReport(IReadOnlyList<MetadataReportPhoto> Photos);
