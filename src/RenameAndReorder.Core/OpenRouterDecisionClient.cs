/*
 * Defines the limits, result shapes and error type for model decisions, and checks that a photo
 * preview is a JPEG within the default image limit. A decision result pairs a judgment with its
 * token usage and cost, which may be estimated.
 */
using System.Net;

namespace RenameAndReorder.Core;

public sealed record OpenRouterDecisionOptions
{
    public SmartSyncAlignmentMode AlignmentMode { get; init; }
    public int MaximumCalls { get; init; } = 512;
    public decimal MaximumCostUsd { get; init; } = 0.50m;
    public int MaximumRetries { get; init; } = 2;
    public TimeSpan RequestTimeout { get; init; } = TimeSpan.FromSeconds(60);
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromSeconds(1);
    /// <summary>
    /// 2 * 1024 * 1024 is 2,097,152 bytes, so a preview of 2,097,153 bytes is rejected.
    /// </summary>
    public int MaximumImageBytes { get; init; } = 2 * 1024 * 1024;
}

public static class OpenRouterDecisionClient
{
    /// <summary>Checks one photo preview before it is sent to the account service: a complete JPEG within the size limit.</summary>
    public static byte[] PrepareManagedPreview(byte[] preview)
    {
        // The limit comes from a new default options instance, so it is always 2,097,152 bytes
        // rather than any configured MaximumImageBytes. The null test runs first, so IsJpeg never
        // receives null.
        if (preview is null || !ExifToolClient.IsJpeg(preview) || preview.Length > new OpenRouterDecisionOptions().MaximumImageBytes)
            throw new ArgumentException("Each photo preview must be a JPEG image of at most 2 MB.");
        return preview;
    }
}

public sealed record OpenRouterConnectionStatus(
    string Model,
    int ContextLength,
    decimal InputPricePerMillionTokens,
    decimal? KeyLimitRemainingUsd);

public sealed record OpenRouterDecisionUsage(
    int InputTokens,
    int OutputTokens,
    decimal CostUsd,
    bool CostIsEstimated);

public sealed record OpenRouterDecisionResult(
    SmartSyncJudgment Judgment,
    OpenRouterDecisionUsage Usage);

public sealed class OpenRouterApiException : Exception
{
    /// <summary>
    /// StatusCode stays null unless a code is passed.
    /// </summary>
    public OpenRouterApiException(string message, HttpStatusCode? statusCode = null)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode? StatusCode { get; }
}
