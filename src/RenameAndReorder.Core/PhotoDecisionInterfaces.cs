/*
 * Declares the contracts for a client that judges whether two frame sequences show the same
 * moment, and for stores that keep a managed checkout attempt per account and a single managed
 * session. The client also reports its call count, accounted cost in US dollars, alignment mode,
 * prompt version and moment tolerance. Each store offers load, save and clear.
 */
namespace RenameAndReorder.Core;

public enum SmartSyncAlignmentMode { Careful, Rough }

public interface IPhotoDecisionClient
{
    int CompletedCalls { get; }
    decimal AccountedCostUsd { get; }
    SmartSyncAlignmentMode AlignmentMode { get; }
    string PromptVersion { get; }
    double MomentToleranceSeconds { get; }
    /// <summary>
    /// Each camera's frames come as byte arrays, with an index naming the target frame within that
    /// list.
    /// </summary>
    Task<OpenRouterDecisionResult> EvaluateSequenceAsync(string candidateId,
        IReadOnlyList<byte[]> firstFrames, int firstTargetIndex,
        IReadOnlyList<byte[]> secondFrames, int secondTargetIndex,
        CancellationToken cancellationToken = default);
}

public interface IManagedCheckoutStore
{
    Task<ManagedCheckoutAttempt?> LoadAsync(string accountId, CancellationToken token = default);
    Task SaveAsync(ManagedCheckoutAttempt attempt, CancellationToken token = default);
    Task ClearAsync(string accountId, string requestId, CancellationToken token = default);
}

public interface IManagedSessionStore
{
    Task<ManagedSession?> LoadAsync(CancellationToken token = default);
    Task SaveAsync(ManagedSession session, CancellationToken token = default);
    Task ClearAsync(CancellationToken token = default);
}
