/*
 * Runs the photo-pair search end to end. Each run signs in to AccountServiceStandIn through a
 * fresh ManagedAccountStore and starts a search with ManagedProClient. The decisions it returns go
 * to SmartSyncAnalysisRunner along with candidates generated from eight photos. Runs share the
 * service, its account and one temporary folder, and each names its own cache folder, so reusing a
 * name reuses earlier answers. The tests cover a full run and a cached rerun, both comparison
 * limits, a failing preview, and cancellation.
 */
using RenameAndReorder.Stubs;

namespace RenameAndReorder.Core.Tests;

/// <summary>The AI search run end to end: a search job from the account-service stand-in, checked pair by pair.</summary>
public sealed class SmartSyncRunTests : IDisposable
{
    /// <summary>
    /// Holds the account store and every run's cache; Dispose deletes it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("smart-sync-run-").FullName;
    readonly AccountServiceStandIn service = new();
    readonly SmartSyncCamera[] cameras = [new("A", "Ana", "Camera A"), new("B", "Ben", "Camera B")];
    readonly List<SmartSyncPhoto> photos = [];
    /// <summary>
    /// Preview quantisation byte per path: both photos of moment i share 1 + 40·i (1, 41, 81, 121),
    /// so matching photos get identical previews while moments differ.
    /// </summary>
    readonly Dictionary<string, byte> previewOf = [];

    public SmartSyncRunTests()
    {
        // Four shared moments 200 s apart; camera B's clock runs 600 s ahead. Each moment has its own look.
        for (var i = 0; i < 4; i++)
        {
            var time = new DateTime(2024, 6, 1, 10, 0, 0).AddSeconds(200 * i);
            var look = new float[8];
            look[i] = 1;
            photos.Add(new("a" + i, $"/shoot/A{i}.jpg", "A", time, look));
            // Camera B stamps each moment 600 s later, so B's expected correction is -600.
            photos.Add(new("b" + i, $"/shoot/B{i}.jpg", "B", time.AddSeconds(600), look));
            previewOf[$"/shoot/A{i}.jpg"] = previewOf[$"/shoot/B{i}.jpg"] = (byte)(1 + 40 * i);
        }
        service.SetAccount(pro: true, searches: 5);
    }

    async Task<SmartSyncRunResult> RunAsync(string cache, SmartSyncRunOptions? options = null,
        Func<SmartSyncPhoto, byte[]>? preview = null, CancellationToken token = default)
    {
        var store = new ManagedAccountStore(folder);
        await store.SaveAsync(service.SignIn());
        var client = new ManagedProClient(AccountServiceStandIn.Configuration, new HttpClient(service), store);
        // The alignment mode defaults to Careful when no options are given.
        var decisions = await client.StartSearchAsync(options?.AlignmentMode ?? SmartSyncAlignmentMode.Careful);
        // Previews come from the supplied function, or by default from a JPEG whose quantisation
        // is looked up by path; the callback's second argument is ignored.
        var runner = new SmartSyncAnalysisRunner(decisions, Path.Combine(folder, cache),
            (photo, _) => Task.FromResult((preview ?? (p => TestPhotos.Jpeg(previewOf[p.Path])))(photo)));
        // Candidates are generated fresh on every run, with camera A as the reference clock.
        return await runner.RunAsync(cameras, photos, SmartSyncCandidateGenerator.Generate(photos), "A", options, null, token);
    }

    [Fact]
    public async Task ASearchChecksEveryMomentFindsTheClockDifferenceAndASecondRunReusesItsAnswers()
    {
        var first = await RunAsync("cache");

        // One new call per moment, since each moment pairs A's and B's photo with the same look.
        Assert.Equal((4, 0, 0, false), (first.NewCalls, first.CachedChecks, first.PreviewFailures, first.Cancelled));
        Assert.Equal("Every promising photo pair has been checked.", first.StopReason);
        var estimate = first.Analysis.ForCamera("B")!;
        Assert.Equal(SmartSyncStatus.Estimated, estimate.Status);
        // The correction is checked to one decimal place.
        Assert.Equal(-600, estimate.CorrectionSeconds!.Value, 1);
        Assert.All(first.Checks, c => Assert.True(c.Judgment!.CloseMomentProbability > .99));

        // Reusing the cache name answers all four checks from the cache with no new calls.
        var second = await RunAsync("cache");

        Assert.Equal((0, 4), (second.NewCalls, second.CachedChecks));
        Assert.Equal(first.Checks.Select(c => c.CacheKey).Order(), second.Checks.Select(c => c.CacheKey).Order());
        Assert.Equal(SmartSyncStatus.Estimated, second.Analysis.ForCamera("B")!.Status);
    }

    [Fact]
    public async Task TheRunStopsAtItsOwnLimitAtTheServicesLimitAndKeepsGoingPastAPreviewThatFails()
    {
        // MaximumComparisons caps the run at two of the four candidates.
        var limited = await RunAsync("limit", new SmartSyncRunOptions { MaximumComparisons = 2 });
        Assert.Equal((2, "The comparison limit for this search was reached."), (limited.NewCalls, limited.StopReason));

        // The service now allows only two comparisons per search.
        service.ComparisonsPerSearch = 2;
        // A0's preview throws, and the run records that check as failed and carries on.
        var finished = await RunAsync("service", preview: p => p.Path == "/shoot/A0.jpg" ? throw new IOException("unreadable") : TestPhotos.Jpeg(previewOf[p.Path]));
        Assert.Equal((2, 1), (finished.NewCalls, finished.PreviewFailures));
        Assert.StartsWith("This search has finished.", finished.StopReason);
        Assert.Contains(finished.Checks, c => c.Failure?.Contains("unreadable") == true);
        Assert.NotNull(finished.Checks[^1].Failure);
    }

    [Fact]
    public async Task CancellingKeepsTheComparisonsAlreadyMade()
    {
        using var cancel = new CancellationTokenSource();
        var previews = 0;
        // Cancelling while the third preview is fetched leaves one completed call and one check,
        // which the result keeps.
        var result = await RunAsync("cancel", preview: p =>
        {
            if (++previews == 3) cancel.Cancel();
            return TestPhotos.Jpeg(previewOf[p.Path]);
        }, token: cancel.Token);

        Assert.True(result.Cancelled);
        Assert.Equal((1, 1), (result.NewCalls, result.Checks.Count));
        Assert.Equal("The search was cancelled. The comparisons already made are kept.", result.StopReason);
        // One matching moment leaves B at Suggestion rather than Estimated.
        Assert.Equal(SmartSyncStatus.Suggestion, result.Analysis.ForCamera("B")!.Status);
    }

    public void Dispose() => Directory.Delete(folder, true);
}
