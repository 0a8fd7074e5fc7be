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
    private readonly Func<SmartSyncPhoto, CancellationToken, Task<byte[]>> preview;
    public SmartSyncAnalysisRunner(
        IPhotoDecisionClient decisions,
        string cacheDirectory,
        Func<SmartSyncPhoto, CancellationToken, Task<byte[]>> preview)
    {
        this.decisions = decisions ?? throw new ArgumentNullException(nameof(decisions));
        this.cacheDirectory = Path.GetFullPath(cacheDirectory);
        this.preview = preview ?? throw new ArgumentNullException(nameof(preview));
    }

    private static SmartSyncRunCheck Check(SmartSyncCandidate candidate, SmartSyncSequenceContext context, int round,
        string key, bool cached, SmartSyncJudgment? judgment, OpenRouterDecisionUsage? usage, string? failure) => new(
            candidate.Id, candidate.First.Path, candidate.Second.Path, context.First.Frames.Select(p => p.Path).ToArray(), context.First.TargetIndex,
            context.Second.Frames.Select(p => p.Path).ToArray(), context.Second.TargetIndex, round, key, cached, judgment, usage, failure);

    private async Task<byte[][]> ReadFrames(IReadOnlyList<SmartSyncPhoto> frames, CancellationToken token)
    {
        var output = new byte[frames.Count][];
        for (var i = 0; i < frames.Count; i++) output[i] = await preview(frames[i], token).ConfigureAwait(false);
        return output;
    }

    public static string SequenceCacheKey(
        IReadOnlyList<byte[]> first,
        int firstTargetIndex,
        IReadOnlyList<byte[]> second,
        int secondTargetIndex,
        string promptVersion = "sequence-v2")
    {
        var visual = JsonSerializer.Serialize(new
        {
            Model = "liquid/d1-ultra",
            PromptVersion = promptVersion,
            First = first.Select(bytes => Convert.ToHexString(SHA256.HashData(bytes))).ToArray(),
            FirstTargetIndex = firstTargetIndex,
            Second = second.Select(bytes => Convert.ToHexString(SHA256.HashData(bytes))).ToArray(),
            SecondTargetIndex = secondTargetIndex
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(visual)));
    }

    private async Task<CachedDecision?> ReadCache(string key, CancellationToken token)
    {
        try
        {
            var file = Path.Combine(cacheDirectory, key + ".json");
            if (!File.Exists(file) || new FileInfo(file).Length > 64 * 1024) return null;
            var cached = JsonSerializer.Deserialize<CachedDecision>(await File.ReadAllTextAsync(file, token).ConfigureAwait(false));
            var judgment = cached?.Judgment;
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
            temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            await File.WriteAllTextAsync(
                temporary,
                JsonSerializer.Serialize(new CachedDecision(
                    decisions.PromptVersion,
                    result.Judgment,
                    result.Usage)), token).ConfigureAwait(false);
            File.Move(temporary, file, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        finally { if (temporary is not null) { try { File.Delete(temporary); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } } }
    }

    private sealed record CachedDecision(
        string PromptVersion,
        SmartSyncJudgment Judgment,
        OpenRouterDecisionUsage Usage);
}
