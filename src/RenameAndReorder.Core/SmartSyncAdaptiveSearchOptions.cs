/*
 * Immutable set of tuning values for an adaptive search, each with a default that callers can
 * override individually at initialization.
 */
namespace RenameAndReorder.Core;

public sealed record SmartSyncAdaptiveSearchOptions
{
    public double ExplorationFraction { get; init; } = 0.30;
    public double OffsetNeighborhoodSeconds { get; init; } = 60;
    public double IndependentEventSeconds { get; init; } = 90;
    public double RefinementWindowSeconds { get; init; } = 45;
    public int MaximumClockHypotheses { get; init; } = 4;
}
