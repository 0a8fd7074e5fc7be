/*
 * Declares search settings with default values, and a record that reports a search's candidates,
 * device label, verification flag and counts.
 */
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed record LocalVisualPairSearchOptions
{
    public int NeighborsPerPhoto { get; init; } = 10;
    public int CandidatesPerCameraPair { get; init; } = 200;
    public double MinimumVisualSimilarity { get; init; } = 0.70;
}

public sealed record LocalVisualPairSearchResult(
    IReadOnlyList<SmartSyncCandidate> Candidates,
    string DeviceLabel,
    bool GpuVerified,
    int ImagesCompared,
    long Comparisons);
