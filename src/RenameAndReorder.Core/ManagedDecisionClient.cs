/*
 * Sends the preview frames of two cameras to a managed search job's compare endpoint and accepts
 * an answer only if it checks out. A single-slot semaphore runs the calls one at a time and guards
 * the counter, the running cost, the finished flag and the request-id map. An identical comparison
 * is sent again with the same request id. Once FinishAsync succeeds, or MaxComparisons is reached,
 * further evaluations throw. Service errors are rethrown as OpenRouterApiException with their
 * status code.
 */
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>Finds the same local moment between two cameras through a Pro search.</summary>
public sealed class ManagedDecisionClient : IPhotoDecisionClient
{
    private readonly ManagedProClient account;
    private readonly ManagedSearchJob job;
    private readonly SemaphoreSlim operation = new(1, 1);
    /// <summary>
    /// Maps each comparison key to the request id made for it the first time. Entries are never
    /// removed, so a retry after a failure reuses the id.
    /// </summary>
    private readonly Dictionary<string, string> requestIds = new(StringComparer.Ordinal);
    private int calls;
    private decimal cost;
    private bool finished;

    public ManagedDecisionClient(ManagedProClient account, ManagedSearchJob job, SmartSyncAlignmentMode mode)
    {
        this.account = account;
        this.job = job;
        AlignmentMode = mode;
    }

    public int CompletedCalls => calls;
    public decimal AccountedCostUsd => cost;
    public SmartSyncAlignmentMode AlignmentMode { get; }
    /// <summary>
    /// A prompt version set on the job wins over the mode default.
    /// </summary>
    public string PromptVersion => job.PromptVersion ?? (AlignmentMode == SmartSyncAlignmentMode.Rough ? "rough-moment-v1" : "sequence-v2");
    /// <summary>
    /// Rough mode allows 120 seconds and every other mode 30. A response must echo this value
    /// exactly or it is rejected.
    /// </summary>
    public double MomentToleranceSeconds => AlignmentMode == SmartSyncAlignmentMode.Rough ? 120 : 30;
    public int MaximumComparisons => job.MaxComparisons;

    public async Task<OpenRouterDecisionResult> EvaluateSequenceAsync(
        string candidateId, IReadOnlyList<byte[]> firstFrames, int firstTargetIndex,
        IReadOnlyList<byte[]> secondFrames, int secondTargetIndex,
        CancellationToken cancellationToken = default)
    {
        // Accepts 1 to 128 ASCII letters, digits, '-' or '_'. For example, "cam-1_a" passes and
        // "cam 1" fails.
        if (candidateId.Length is < 1 or > 128 || !candidateId.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'))
            throw new ArgumentException("Choose a valid comparison.");
        string[] first = Payload(firstFrames, firstTargetIndex);
        string[] second = Payload(secondFrames, secondTargetIndex);

        // Sums the base64 lengths of both cameras as long. Base64 turns 3 bytes into 4 characters,
        // so the 4,300,000-character limit is about 3,225,000 prepared bytes in all.
        if (first.Concat(second).Sum(s => (long)s.Length) > 4_300_000)
            throw new ArgumentException("The photo previews are too large.");

        // Validation and encoding happen before waiting, so bad input never holds the slot.
        await operation.WaitAsync(cancellationToken);
        try
        {
            // Checked under the lock, so the count is current when compared against the limit.
            if (finished || calls >= job.MaxComparisons)
                throw new OpenRouterApiException("This search has finished. Review the matching moments already found.");
            // The key is built from the raw frames and targets, not from the encoded previews.
            string semanticKey = SmartSyncAnalysisRunner.SequenceCacheKey(
                firstFrames, firstTargetIndex, secondFrames, secondTargetIndex, PromptVersion);
            if (!requestIds.TryGetValue(semanticKey, out string? requestId))
                requestIds[semanticKey] = requestId = Guid.NewGuid().ToString("N");
            var response = await account.AuthenticatedAsync<OpenRouterDecisionResult>(
                HttpMethod.Post, "/api/search-jobs/" + job.Id + "/compare",
                new { requestId, candidateId, first, firstTargetIndex, second, secondTargetIndex }, cancellationToken);
            var judgment = response.Judgment;
            // The candidate id must be echoed back, the three probabilities must pass
            // SmartSyncOptions.Probability, the tolerance must match, and cost and token counts
            // must not be negative.
            if (judgment is null || response.Usage is null ||
                judgment.CandidateId != candidateId ||
                !SmartSyncOptions.Probability(judgment.SameEventProbability) ||
                !SmartSyncOptions.Probability(judgment.CloseMomentProbability) ||
                !SmartSyncOptions.Probability(judgment.AmbiguousProbability) ||
                judgment.MaximumSeparationSeconds != MomentToleranceSeconds ||
                response.Usage.CostUsd < 0 || response.Usage.InputTokens < 0 || response.Usage.OutputTokens < 0)
                throw new OpenRouterApiException("The returned photo comparison could not be verified.");
            // Only verified responses count toward the limit and the cost.
            calls++;
            cost += response.Usage.CostUsd;
            return response;
        }
        catch (ManagedServiceException ex) { throw new OpenRouterApiException(ex.Message, ex.StatusCode); }
        finally { operation.Release(); }
    }

    public async Task FinishAsync(bool cancelled, CancellationToken token = default)
    {
        await operation.WaitAsync(token);
        try
        {
            // A second call returns without sending anything.
            if (finished) return;
            await account.AuthenticatedAsync<JsonElement>(HttpMethod.Post, "/api/search-jobs/" + job.Id + "/" + (cancelled ? "cancel" : "finish"),
                new { }, token);
            // Set only after the request succeeds, so a failed finish or cancel can be tried
            // again.
            finished = true;
        }
        finally { operation.Release(); }
    }

    internal static string[] Payload(IReadOnlyList<byte[]> frames, int target)
    {
        // Requires 1 to 3 frames and a target inside them. For example, 3 frames with target 3
        // fail.
        if (frames.Count is < 1 or > 3 || target < 0 || target >= frames.Count)
            throw new ArgumentException("Choose up to three photo previews for each camera.");
        return frames.Select(bytes => Convert.ToBase64String(OpenRouterDecisionClient.PrepareManagedPreview(bytes))).ToArray();
    }
}
