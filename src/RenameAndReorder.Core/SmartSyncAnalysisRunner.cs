/*
 * Runs a budgeted, round-based search in which photo pairs from different cameras are judged by an
 * external decision client, and refines clock estimates after each round. Each pair's preview
 * frames are hashed into a content-based key, so a judgment stored on disk under that key is
 * reused instead of making a paid call. New judgments are written back through a temporary file.
 * RunAsync keeps the shared counters, the judgment list and the failed-pair set, and re-runs
 * SmartSyncEstimator after every round so the next round can select pairs from the updated
 * analysis.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenameAndReorder.Core;

public sealed class SmartSyncAnalysisRunner
{
    public const int DefaultMaximumComparisons = 120;
    public const int DefaultBatchSize = 12;
    private readonly IPhotoDecisionClient decisions;
    private readonly string cacheDirectory;
    /// <summary>
    /// Produces the image bytes for one photo. These bytes are both sent to the decision client and
    /// hashed into the cache key, so the same photo yields a reused judgment only if its preview
    /// bytes stay identical.
    /// </summary>
    private readonly Func<SmartSyncPhoto, CancellationToken, Task<byte[]>> preview;
    public SmartSyncAnalysisRunner(
        IPhotoDecisionClient decisions,
        string cacheDirectory,
        Func<SmartSyncPhoto, CancellationToken, Task<byte[]>> preview)
    {
        this.decisions = decisions ?? throw new ArgumentNullException(nameof(decisions));
        // Resolving the path here fixes the cache location, so a later change of the working
        // directory does not move it.
        this.cacheDirectory = Path.GetFullPath(cacheDirectory);
        this.preview = preview ?? throw new ArgumentNullException(nameof(preview));
    }

    /// <summary>
    /// Checks candidate pairs in rounds: the first round spends the budget where it connects the cameras, later
    /// rounds follow the clock hypotheses found so far. Cached judgments are reused without a new call.
    /// </summary>
    public async Task<SmartSyncRunResult> RunAsync(
        IReadOnlyList<SmartSyncCamera> cameras,
        IReadOnlyList<SmartSyncPhoto> photos,
        IReadOnlyList<SmartSyncCandidate> candidates,
        string referenceCameraId,
        SmartSyncRunOptions? options = null,
        IProgress<string>? progress = null,
        CancellationToken cancellationToken = default)
    {
        options ??= new SmartSyncRunOptions();
        // A zero comparison limit is accepted. In that case the first round stops with the limit
        // message, or with the starting-point message in rough mode, before any pair is checked.
        if (options.MaximumComparisons < 0 || options.BatchSize < 1 || !Enum.IsDefined(options.AlignmentMode))
            throw new ArgumentException("Choose a valid comparison limit, round size and matching method.");
        var started = DateTime.UtcNow;
        var rough = options.AlignmentMode == SmartSyncAlignmentMode.Rough;
        var estimateOptions = new SmartSyncOptions { AlignmentMode = options.AlignmentMode };
        var sequenceOptions = rough ? new SmartSyncSequenceOptions { MaximumFramesPerCamera = 1 } : new SmartSyncSequenceOptions();
        // The starting estimate has no judgments. Round 2's adaptive selection reads the analysis
        // produced after round 1.
        var analysis = SmartSyncEstimator.Estimate(cameras, photos, candidates, [], referenceCameraId, estimateOptions);
        var checks = new List<SmartSyncRunCheck>();
        var judgments = new List<SmartSyncJudgment>();
        var failed = new HashSet<string>(StringComparer.Ordinal);
        int newCalls = 0, cachedChecks = 0, previewFailures = 0;
        decimal cost = 0m;
        var cancelled = false;
        string? stopReason = null;
        try
        {
            // The loop has no round bound. It ends only once a stop reason is set, either by one
            // of the breaks below or by an API failure inside the batch.
            for (var round = 1; stopReason is null; round++)
            {
                // This is checked before the budget, so rough mode ends as soon as every camera
                // has a reference, estimated or suggested status, even with calls left.
                if (rough && analysis.Estimates.All(e => e.Status is SmartSyncStatus.Reference or SmartSyncStatus.Estimated or SmartSyncStatus.Suggestion))
                {
                    stopReason = "Every camera has a starting point.";
                    break;
                }
                if (newCalls >= options.MaximumComparisons)
                {
                    stopReason = "The comparison limit for this search was reached.";
                    break;
                }
                // Only new calls consume budget. For example, with a limit of 120, a batch size of
                // 12 and 115 calls made, the round asks for min(12, 5) = 5 pairs.
                var size = Math.Min(options.BatchSize, options.MaximumComparisons - newCalls);
                var batch = round == 1
                    ? SmartSyncDecisionBudget.Select(candidates, cameras, referenceCameraId, size)
                    : SmartSyncAdaptiveSearch.SelectNext(candidates.Where(c => !failed.Contains(c.Id)).ToArray(), cameras,
                        referenceCameraId, judgments, analysis, size);
                if (batch.Count == 0)
                {
                    stopReason = "Every promising photo pair has been checked.";
                    break;
                }
                foreach (var candidate in batch)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    progress?.Report($"Checking photo pair {checks.Count + 1:N0} · round {round} · {newCalls:N0} of {options.MaximumComparisons:N0} new comparisons used");
                    var context = SmartSyncSequenceBuilder.Build(candidate, photos, sequenceOptions);
                    byte[][] first, second;
                    try
                    {
                        first = await ReadFrames(context.First.Frames, cancellationToken).ConfigureAwait(false);
                        second = await ReadFrames(context.Second.Frames, cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        previewFailures++;
                        failed.Add(candidate.Id);
                        checks.Add(Check(candidate, context, round, "", false, null, null, "A photo preview could not be made. " + ex.Message));
                        continue;
                    }
                    // The key covers the prompt version and target indices as well as the frames,
                    // so a different prompt or target never hits an old entry.
                    var key = SequenceCacheKey(first, context.First.TargetIndex, second, context.Second.TargetIndex, decisions.PromptVersion);
                    if (await ReadCache(key, cancellationToken).ConfigureAwait(false) is { } cached)
                    {
                        // The cache is keyed by content, not by candidate. A stored judgment may
                        // come from another pair with identical frames, so it is relabelled with
                        // this candidate's id.
                        var judgment = cached.Judgment with { CandidateId = candidate.Id };
                        judgments.Add(judgment);
                        cachedChecks++;
                        checks.Add(Check(candidate, context, round, key, true, judgment, cached.Usage, null));
                        continue;
                    }
                    OpenRouterDecisionResult result;
                    try
                    {
                        result = await decisions.EvaluateSequenceAsync(candidate.Id, first, context.First.TargetIndex,
                            second, context.Second.TargetIndex, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OpenRouterApiException ex)
                    {
                        failed.Add(candidate.Id);
                        checks.Add(Check(candidate, context, round, key, false, null, null, ex.Message));
                        // An API error ends the whole run, not just this pair. After the break,
                        // the round's judgments are still folded into the analysis before the loop
                        // condition sees the stop reason.
                        stopReason = ex.Message;
                        break;
                    }
                    // Cached and failed pairs never reach here, so only successful calls count
                    // toward the limit and cost.
                    newCalls++;
                    cost += result.Usage.CostUsd;
                    judgments.Add(result.Judgment);
                    checks.Add(Check(candidate, context, round, key, false, result.Judgment, result.Usage, null));
                    // Passing CancellationToken.None means that a cancel request arriving now does
                    // not stop a result that has already been received from being cached.
                    await WriteCache(key, result, CancellationToken.None).ConfigureAwait(false);
                }
                analysis = SmartSyncEstimator.Estimate(cameras, photos, candidates, judgments, referenceCameraId, estimateOptions);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            cancelled = true;
            stopReason = "The search was cancelled. The comparisons already made are kept.";
            // The estimate is rebuilt from every judgment gathered before the cancel, including
            // those from a round that was interrupted part-way.
            analysis = SmartSyncEstimator.Estimate(cameras, photos, candidates, judgments, referenceCameraId, estimateOptions);
        }
        progress?.Report($"{checks.Count:N0} photo pairs checked · {cachedChecks:N0} reused · {newCalls:N0} new comparisons. {stopReason}");
        return new SmartSyncRunResult(started, DateTime.UtcNow, decisions.PromptVersion, analysis, checks, newCalls,
            cachedChecks, previewFailures, cost, cancelled, stopReason)
        {
            AlignmentMode = options.AlignmentMode
        };
    }

    private static SmartSyncRunCheck Check(SmartSyncCandidate candidate, SmartSyncSequenceContext context, int round,
        string key, bool cached, SmartSyncJudgment? judgment, OpenRouterDecisionUsage? usage, string? failure) => new(
            candidate.Id, candidate.First.Path, candidate.Second.Path, context.First.Frames.Select(p => p.Path).ToArray(), context.First.TargetIndex,
            context.Second.Frames.Select(p => p.Path).ToArray(), context.Second.TargetIndex, round, key, cached, judgment, usage, failure);

    private async Task<byte[][]> ReadFrames(IReadOnlyList<SmartSyncPhoto> frames, CancellationToken token)
    {
        var output = new byte[frames.Count][];
        // Frames are fetched one at a time in list order. Any exception abandons the whole set,
        // and RunAsync records that as a preview failure for the pair.
        for (var i = 0; i < frames.Count; i++) output[i] = await preview(frames[i], token).ConfigureAwait(false);
        return output;
    }

    /// <summary>
    /// Each frame is hashed with SHA-256 into hex. The arrays, target indices, prompt version and a
    /// fixed model label are serialized to JSON, and that JSON is hashed again. Two sides of two
    /// frames each give two 64-character hex arrays, and the final key is one 64-character
    /// uppercase hex string used as the file name.
    /// </summary>
    public static string SequenceCacheKey(
        IReadOnlyList<byte[]> first,
        int firstTargetIndex,
        IReadOnlyList<byte[]> second,
        int secondTargetIndex,
        string promptVersion = "sequence-v2")
    {
        var payload = JsonSerializer.Serialize(new
        {
            Model = "liquid/d1-ultra",
            PromptVersion = promptVersion,
            First = first.Select(bytes => Convert.ToHexString(SHA256.HashData(bytes))).ToArray(),
            FirstTargetIndex = firstTargetIndex,
            Second = second.Select(bytes => Convert.ToHexString(SHA256.HashData(bytes))).ToArray(),
            SecondTargetIndex = secondTargetIndex
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload)));
    }

    private async Task<CachedDecision?> ReadCache(string key, CancellationToken token)
    {
        try
        {
            var file = Path.Combine(cacheDirectory, key + ".json");
            // A missing file, or one larger than 64 KiB, is treated as a cache miss, which leads
            // to a new call whose result overwrites the entry.
            if (!File.Exists(file) || new FileInfo(file).Length > 64 * 1024) return null;
            var cached = JsonSerializer.Deserialize<CachedDecision>(await File.ReadAllTextAsync(file, token).ConfigureAwait(false));
            var judgment = cached?.Judgment;
            // The entry is rejected unless its prompt version and separation tolerance match the
            // current client, its probabilities pass SmartSyncOptions.Probability, and its cost
            // and token counts are non-negative.
            if (cached?.PromptVersion != decisions.PromptVersion || judgment is null || cached.Usage is null ||
                !SmartSyncOptions.Probability(judgment.SameEventProbability) ||
                !SmartSyncOptions.Probability(judgment.CloseMomentProbability) ||
                !SmartSyncOptions.Probability(judgment.AmbiguousProbability) ||
                judgment.MaximumSeparationSeconds != decisions.MomentToleranceSeconds ||
                cached.Usage.CostUsd < 0m ||
                cached.Usage.InputTokens < 0 || cached.Usage.OutputTokens < 0) return null;
            return cached;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    private async Task WriteCache(string key, OpenRouterDecisionResult result, CancellationToken token)
    {
        string? temporary = null;
        try
        {
            Directory.CreateDirectory(cacheDirectory);
            var file = Path.Combine(cacheDirectory, key + ".json");
            // A random suffix keeps concurrent writers of the same key from sharing a temporary
            // file.
            temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(
                temporary,
                JsonSerializer.Serialize(new CachedDecision(
                    decisions.PromptVersion,
                    result.Judgment,
                    result.Usage)), token).ConfigureAwait(false);
            // The finished file replaces any existing entry in a single move, so readers see
            // either the old JSON or the new JSON, never a partial write.
            File.Move(temporary, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { if (temporary is not null) { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } } }
    }

    /// <summary>
    /// This is the on-disk shape of one cache entry. Storing the prompt version lets ReadCache
    /// reject entries written under another prompt.
    /// </summary>
    private sealed record CachedDecision(
        string PromptVersion,
        SmartSyncJudgment Judgment,
        OpenRouterDecisionUsage Usage);
}
