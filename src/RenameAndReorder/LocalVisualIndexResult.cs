/*
 * Records for local visual indexing: progress counts with a message, and a result holding
 * embeddings, failures, counts and device details.
 */
namespace RenameAndReorder;

public sealed record LocalVisualProgress(int Completed, int Total, string Message);
public sealed record LocalVisualIndexResult(
    IReadOnlyDictionary<string, float[]> Embeddings,
    string DeviceLabel,
    IReadOnlyDictionary<string, string> Failures,
    int CacheHits,
    int ProcessedCount,
    bool GpuVerified);
