/*
 * Immutable records describe a smart-sync run: options set its limits and alignment mode, each
 * check holds one compared pair of paths with sequences, target indexes, round, cache key and
 * outcome, and the result gathers all checks with call, cache, failure and cost totals.
 */
namespace RenameAndReorder.Core;

public sealed record SmartSyncRunOptions
{
    /// <summary>
    /// Defaults come from the runner's constants, so both stay in step.
    /// </summary>
    public int MaximumComparisons { get; init; } = SmartSyncAnalysisRunner.DefaultMaximumComparisons;
    public int BatchSize { get; init; } = SmartSyncAnalysisRunner.DefaultBatchSize;
    public SmartSyncAlignmentMode AlignmentMode { get; init; } = SmartSyncAlignmentMode.Careful;
}

public sealed record SmartSyncRunCheck(
    string CandidateId,
    string FirstPath,
    string SecondPath,
    IReadOnlyList<string> FirstSequence,
    int FirstTargetIndex,
    IReadOnlyList<string> SecondSequence,
    int SecondTargetIndex,
    int Round,
    string CacheKey,
    bool Cached,
    SmartSyncJudgment? Judgment,
    OpenRouterDecisionUsage? Usage,
    string? Failure);

public sealed record SmartSyncRunResult(
    DateTime StartedUtc,
    DateTime FinishedUtc,
    string PromptVersion,
    SmartSyncAnalysis Analysis,
    IReadOnlyList<SmartSyncRunCheck> Checks,
    int NewCalls,
    int CachedChecks,
    int PreviewFailures,
    decimal AccountedCostUsd,
    bool Cancelled,
    string StopReason)
{
    /// <summary>
    /// This sits outside the positional parameters, so it keeps the enum's default value unless an
    /// initializer sets it.
    /// </summary>
    public SmartSyncAlignmentMode AlignmentMode { get; init; }
}
