/*
 * Drives ManagedProClient against AccountServiceStandIn through an HttpClient, with sessions saved
 * by ManagedAccountStore in a temporary folder. Most tests first seed a session with
 * service.SignIn and store.SaveAsync. They then cover sign-in, token renewal, sign-out, search
 * reservation, web checkout and Store purchases. Service refusals surface as
 * ManagedServiceException, and the Refused helper returns only their Code, so tests compare a
 * short string. Several tests build a second client over a new store on the same folder to show
 * that state survives a restart, and Dispose deletes the folder afterwards.
 */
using RenameAndReorder.Stubs;

namespace RenameAndReorder.Core.Tests;

public sealed class ProAccountTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own empty data
    /// folder and its own service.
    /// </summary>
    readonly string data = Directory.CreateTempSubdirectory("photo-time-fixer-account-").FullName;
    readonly AccountServiceStandIn service = new();
    readonly ManagedAccountStore store;
    readonly ManagedProClient client;

    public ProAccountTests()
    {
        store = new ManagedAccountStore(data);
        client = Client(store);
    }

    /// <summary>
    /// Every client shares the one service handler; passing a new ManagedAccountStore over the same
    /// data folder acts like an app restart that knows only what was written to disk.
    /// </summary>
    ManagedProClient Client(ManagedAccountStore accountStore) => new(AccountServiceStandIn.Configuration, new HttpClient(service), accountStore);

    /// <summary>
    /// Awaits the action, asserts that it throws ManagedServiceException, and returns that
    /// exception's Code, for example "pro_required".
    /// </summary>
    static async Task<string> Refused(Func<Task> action) => (await Assert.ThrowsAsync<ManagedServiceException>(action)).Code;

    [Fact]
    public async Task SignInByDeviceCodeSavesTheSessionAndLoadsTheAccount()
    {
        Uri? opened = null;
        // SignInAsync hands the callback the address to open and the device code, then keeps
        // waiting until the service approves that code.
        await client.SignInAsync((url, code) =>
        {
            opened = url;
            _ = Task.Delay(1500).ContinueWith(_ => service.ApproveDevice(code)); // the first poll still finds it pending
        });
        // GetLeftPart(UriPartial.Path) drops any query and fragment, so only scheme, host and path
        // are compared.
        Assert.Equal("https://account.example.com/account", opened!.GetLeftPart(UriPartial.Path));
        // A fresh store and a fresh client over the same folder both find the session, which shows
        // it was written to disk rather than held only in memory.
        Assert.NotNull(await new ManagedAccountStore(data).LoadAsync());
        Assert.True(await Client(new ManagedAccountStore(data)).HasSessionAsync());
        // A newly signed-in account starts without Pro and with zero searches, so CanSearch is
        // false.
        Assert.True(client.LastAccount is { Pro: false, AvailableSearches: 0, CanSearch: false });
    }

    [Fact]
    public async Task AnExpiredTokenIsRenewedAndARefusedRenewalSignsOut()
    {
        var first = service.SignIn();
        // The session is saved as expiring in 30 seconds; the assertions below show that
        // GetAccountAsync renewed it even though it had not yet expired.
        await store.SaveAsync(first with { ExpiresAt = DateTimeOffset.UtcNow.AddSeconds(30) });
        Assert.NotNull((await client.GetAccountAsync()).AccountId);
        var renewed = (await store.LoadAsync())!;
        Assert.NotEqual(first.AccessToken, renewed.AccessToken);
        // The renewed expiry lies more than 30 minutes ahead, so the saved session was replaced
        // with the new one.
        Assert.True(renewed.ExpiresAt > DateTimeOffset.UtcNow.AddMinutes(30));

        await store.SaveAsync(first with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(-5) }); // its refresh token was used up
        // Renewing with the used refresh token fails with invalid_refresh_token, and the client
        // then deletes the saved session and clears LastAccount.
        Assert.Equal("invalid_refresh_token", await Refused(() => client.GetAccountAsync()));
        Assert.Null(await store.LoadAsync());
        Assert.Null(client.LastAccount);
    }

    [Fact]
    public async Task SigningOutRevokesTheSessionAndClearsEverything()
    {
        var session = service.SignIn();
        await store.SaveAsync(session);
        // A checkout is opened first so that sign-out is shown to clear the pending purchase
        // fields as well as the account.
        await client.BeginCheckoutAsync(refill: false);
        await client.SignOutAsync();
        Assert.False(await client.HasSessionAsync());
        Assert.True(client is { LastAccount: null, PendingPurchase: null, PendingPurchaseStatus: null, PendingPurchaseUrl: null });

        // Saving the old session again shows that the service revoked it: the next call is refused
        // with sign_in_required, and the client deletes the stored copy.
        await store.SaveAsync(session);
        Assert.Equal("sign_in_required", await Refused(() => client.GetAccountAsync()));
        Assert.Null(await store.LoadAsync());
    }

    [Fact]
    public async Task OnlyAProAccountWithSearchesCanSearchAndEachComparisonIsJudgedFromItsPreviews()
    {
        await store.SaveAsync(service.SignIn());
        // Gates are checked in order: a non-Pro account is refused with pro_required, and a Pro
        // account with zero searches with no_searches_remaining.
        Assert.Equal("pro_required", await Refused(() => client.StartSearchAsync(SmartSyncAlignmentMode.Careful)));
        service.SetAccount(pro: true, searches: 0);
        Assert.Equal("no_searches_remaining", await Refused(() => client.StartSearchAsync(SmartSyncAlignmentMode.Careful)));

        service.SetAccount(pro: true, searches: 2);
        var search = await client.StartSearchAsync(SmartSyncAlignmentMode.Careful);
        // Starting a search moves one of the two searches from available to reserved, giving 1 and
        // 1.
        Assert.True(await client.GetAccountAsync() is { AvailableSearches: 1, ReservedSearches: 1 });
        byte[] preview = TestPhotos.Jpeg(1), other = TestPhotos.Jpeg(200);
        // Both lists in this call hold a Jpeg(1) image, while the lists in the next call share no
        // image; the expected judgments below follow from that.
        var same = await search.EvaluateSequenceAsync("pair-1", [other, preview], 1, [TestPhotos.Jpeg(1)], 0);
        var different = await search.EvaluateSequenceAsync("pair-2", [preview], 0, [other], 0);
        // Matching previews give a certain judgment: probability 1 of a close moment, 0 ambiguity
        // and at most 30 seconds between the shots.
        Assert.Equal((1.0, 0.0, 30.0), (same.Judgment.CloseMomentProbability, same.Judgment.AmbiguousProbability, same.Judgment.MaximumSeparationSeconds));
        Assert.True(different.Judgment.CloseMomentProbability < .75 && different.Judgment.AmbiguousProbability > .25);
        // Both comparisons were counted, and each added a cost above zero.
        Assert.True(search is { CompletedCalls: 2, AccountedCostUsd: > 0 });

        // Finishing without cancelling uses up the reserved search: available stays at 1 and
        // reserved drops to 0.
        await search.FinishAsync(cancelled: false);
        Assert.True(await client.GetAccountAsync() is { AvailableSearches: 1, ReservedSearches: 0 });
        // A finished search refuses further comparisons with OpenRouterApiException.
        await Assert.ThrowsAsync<OpenRouterApiException>(() => search.EvaluateSequenceAsync("pair-3", [preview], 0, [preview], 0));
    }

    [Fact]
    public async Task AWebCheckoutIsSavedAndRefusedTwiceUntilTheAccountShowsItDone()
    {
        await store.SaveAsync(service.SignIn());
        // Opening a Pro checkout returns an address on the payment host, and the client keeps it
        // as the pending purchase.
        var url = await client.BeginCheckoutAsync(refill: false);
        Assert.Equal("checkout.stripe.com", url.Host);
        // While that checkout is open, a second one is refused, and ContinueCheckoutAsync hands
        // back the same address instead.
        Assert.Equal("checkout_already_open", await Refused(() => client.BeginCheckoutAsync(refill: false)));
        Assert.Equal(url, await client.ContinueCheckoutAsync());

        var restarted = Client(new ManagedAccountStore(data));
        // After RefreshPurchasesAsync, a restarted client reports the open Pro checkout as
        // pending.
        await restarted.RefreshPurchasesAsync();
        Assert.True(restarted is { PendingPurchase.Refill: false, PendingPurchaseStatus: "pending" });

        service.PayCheckout();
        // Once paid, the refresh shows Pro with 10 searches, clears the pending purchase and
        // removes the record saved under the account id.
        Assert.True(await client.RefreshPurchasesAsync() is { Pro: true, AvailableSearches: 10, CanSearch: true });
        Assert.Null(client.PendingPurchase);
        Assert.Null(await store.LoadAsync(client.LastAccount!.AccountId!));

        // A refill is done once its open checkout has closed.
        await client.BeginCheckoutAsync(refill: true);
        service.PayCheckout();
        // A paid refill adds 10 more searches, taking the total from 10 to 20.
        Assert.Equal(20, (await client.RefreshPurchasesAsync()).AvailableSearches);
        Assert.Null(client.PendingPurchase);
    }

    [Fact]
    public async Task ARefillPaidWhileTheAppWasClosedSettlesAtTheNextRefresh()
    {
        await store.SaveAsync(service.SignIn());
        // The account starts as Pro with zero searches, so after the refill is paid the count is
        // exactly 10.
        service.SetAccount(pro: true, searches: 0);
        await client.BeginCheckoutAsync(refill: true);
        service.PayCheckout();

        var restarted = Client(new ManagedAccountStore(data));
        // The restarted client settles the refill that was paid while it was not running and
        // clears its pending state, so a new refill checkout can be opened.
        Assert.Equal(10, (await restarted.RefreshPurchasesAsync()).AvailableSearches);
        Assert.True(restarted is { PendingPurchase: null, PendingPurchaseStatus: null });
        Assert.Equal("checkout.stripe.com", (await restarted.BeginCheckoutAsync(refill: true)).Host);
    }

    [Fact]
    public async Task AStorePurchaseAttemptBlocksOtherPurchasesUntilRecordedAsNotPurchased()
    {
        await store.SaveAsync(service.SignIn());
        // A Store purchase attempt carries a RequestId; while it is pending, another Store
        // purchase and a web checkout are both refused.
        var attempt = await client.BeginStorePurchaseAsync(refill: false);
        Assert.Equal("store_purchase_pending", await Refused(() => client.BeginStorePurchaseAsync(refill: false)));
        Assert.Equal("purchases_unavailable", await Refused(() => client.BeginCheckoutAsync(refill: false)));
        // Recording the attempt as not purchased clears it without granting Pro, and a restore
        // afterwards still finds no Pro.
        Assert.True(await client.RecordStoreNotPurchasedAsync(attempt.RequestId) is { PendingStorePurchase: null, Pro: false });
        Assert.False((await client.RestoreStoreAsync("collections-id")).Pro);
    }

    // As ProWindow buys in the Store edition: the purchase is authorized with our service, made in the Store, then restored.
    [Fact]
    public async Task AStoreProPurchaseTheStoreCompletesIsVerifiedAsProWithTenSearches()
    {
        await store.SaveAsync(service.SignIn());
        // The Store side completes the Pro purchase, so ProMicrosoftStoreService reports
        // OwnedPendingServerVerification; the account shows Pro once the service has recorded the
        // payment and RestoreStoreAsync runs.
        var microsoftStore = new MicrosoftStoreStandIn { AppId = ProMicrosoftStoreIds.App, ProOffer = ProStoreTests.Pro, PurchaseResponse = new(ProStorePurchaseOutcome.Succeeded) };
        await client.BeginStorePurchaseAsync(refill: false);
        Assert.Equal(ProStoreStatus.OwnedPendingServerVerification, (await new ProMicrosoftStoreService(microsoftStore).PurchaseAsync()).Status);
        service.PayStorePurchase();
        Assert.True(await client.RestoreStoreAsync("collections-id") is { Pro: true, AvailableSearches: 10, PendingStorePurchase: null });
    }

    [Fact]
    public async Task RestoreVerifiesAnOwnedStorePurchaseAndWithTheDefaultsRestoresNothing()
    {
        await store.SaveAsync(service.SignIn());
        var microsoftStore = new MicrosoftStoreStandIn { AppId = ProMicrosoftStoreIds.App };
        var storeService = new ProMicrosoftStoreService(microsoftStore);
        await client.BeginStorePurchaseAsync(refill: false);
        // With the default license, the Store restore finds nothing, and the account keeps its
        // pending Store attempt.
        Assert.Equal(ProStoreStatus.NotOwned, (await storeService.RestoreAsync()).Status);
        Assert.True(await client.RestoreStoreAsync("collections-id") is { Pro: false, AvailableSearches: 0, PendingStorePurchase: not null });

        // Once the Store license lists the Pro product and the service has the payment, both
        // restore paths succeed and the pending attempt is cleared.
        microsoftStore.License = new(true, [ProMicrosoftStoreIds.Pro + "/0010"]);
        service.PayStorePurchase();
        Assert.Equal(ProStoreStatus.OwnedPendingServerVerification, (await storeService.RestoreAsync()).Status);
        Assert.True(await client.RestoreStoreAsync("collections-id") is { Pro: true, AvailableSearches: 10, PendingStorePurchase: null });
    }

    [Fact]
    public async Task TheServiceAddressMustBeAnHttpsOriginAndWithoutOneNothingConnects()
    {
        // Each address is rejected with InvalidDataException: plain http, a localhost or loopback
        // host, and an https address that carries a path.
        foreach (var origin in new[] { "http://account.example.com/", "https://localhost/", "https://127.0.0.1/", "https://account.example.com/api/" })
            Assert.Throws<InvalidDataException>(() => new ManagedProConfiguration(true, origin, origin).IsConfigured);

        // An unconfigured client reports no session even with one saved, and its account call is
        // refused with purchases_unavailable.
        var notConnected = new ManagedProClient(new ManagedProConfiguration(false, "", ""), new HttpClient(service), store);
        await store.SaveAsync(service.SignIn());
        Assert.False(notConnected.IsConfigured || await notConnected.HasSessionAsync());
        Assert.Equal("purchases_unavailable", await Refused(() => notConnected.GetAccountAsync()));
    }

    public void Dispose()
    {
        // A folder that is locked or access-denied is left behind rather than failing the test.
        try { Directory.Delete(data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
