/*
 * Tests ProMicrosoftStoreService against MicrosoftStoreStandIn, whose settable properties play the
 * Store's side: app id, offers, purchase response or thrown failure, and license. Offers,
 * purchases and restores each come back as a result with a ProStoreStatus. The shared Pro and
 * Refill offers are also used by ProAccountTests.
 */
using RenameAndReorder.Stubs;
using static RenameAndReorder.Core.ProStoreStatus;

namespace RenameAndReorder.Core.Tests;

public class ProStoreTests
{
    // The identities the Store edition and ProMicrosoftStoreService share for the app, Pro and the refill.
    const string App = ProMicrosoftStoreIds.App, ProId = ProMicrosoftStoreIds.Pro;
    /// <summary>
    /// Both offers carry a price, so they count as available when the store returns them under the
    /// expected ids.
    /// </summary>
    internal static readonly ProStoreOffer Pro = new(ProId, "Pro", "$5.00", "USD"), Refill = new(ProMicrosoftStoreIds.Refill, "10 AI searches", "$5.00", "USD");

    [Fact]
    public async Task OnlyTheStoreAppWithAPricedOfferCanBuy()
    {
        var store = new MicrosoftStoreStandIn();
        var service = new ProMicrosoftStoreService(store);
        // With the default app id, getting an offer, buying and restoring all report WrongApp.
        Assert.Equal(WrongApp, (await service.GetOfferAsync()).Status);
        Assert.Equal(WrongApp, (await service.PurchaseAsync()).Status);
        Assert.Equal(WrongApp, (await service.RestoreAsync()).Status);

        store.AppId = App;
        Assert.Equal(Unavailable, (await service.GetOfferAsync()).Status);
        Assert.Equal(Unavailable, (await service.PurchaseRefillAsync()).Status);
        // An offer is unavailable when its StoreId differs from the expected one or when its
        // FormattedPrice is empty.
        store.ProOffer = Pro with { StoreId = "9NOTTHISONE0" };
        store.RefillOffer = Refill with { FormattedPrice = "" };
        Assert.Equal(Unavailable, (await service.PurchaseAsync()).Status);
        Assert.Equal(Unavailable, (await service.GetRefillOfferAsync()).Status);

        store.ProOffer = Pro;
        var offer = await service.GetOfferAsync();
        Assert.Equal((OfferAvailable, Pro), (offer.Status, offer.Offer));
    }

    [Fact]
    public async Task EachPurchaseOutcomeHasItsStatusAndAPossiblePurchaseIsNeverNotPurchased()
    {
        var store = new MicrosoftStoreStandIn { AppId = App, ProOffer = Pro, RefillOffer = Refill };
        var service = new ProMicrosoftStoreService(store);
        // Each outcome maps to the same status for Pro and for a refill, and for Pro the store's
        // error code, 7 here, is passed through on the result.
        foreach (var (outcome, status) in new[]
        {
            (ProStorePurchaseOutcome.AlreadyPurchased, PurchasePendingVerification), (ProStorePurchaseOutcome.Unknown, PurchasePendingVerification),
            (ProStorePurchaseOutcome.NotPurchased, PurchaseNotCompleted),
            (ProStorePurchaseOutcome.NetworkError, NetworkError), (ProStorePurchaseOutcome.ServerError, StoreError)
        })
        {
            store.PurchaseResponse = new(outcome, 7);
            var pro = await service.PurchaseAsync();
            Assert.Equal((status, 7), (pro.Status, pro.ErrorCode));
            Assert.Equal(status, (await service.PurchaseRefillAsync()).Status);
        }

        // A thrown gateway failure is treated as a purchase that may have gone through, so it
        // reports PurchasePendingVerification rather than a failure.
        store.PurchaseFailure = new ProStoreGatewayException(NetworkError);
        Assert.Equal(PurchasePendingVerification, (await service.PurchaseAsync()).Status);
        Assert.Equal(PurchasePendingVerification, (await service.PurchaseRefillAsync()).Status);

        // A Pro purchase the Store completes is owned afterwards; a refill waits for our service to verify it.
        store.PurchaseFailure = null;
        store.PurchaseResponse = new(ProStorePurchaseOutcome.Succeeded);
        Assert.Equal(PurchasePendingVerification, (await service.PurchaseRefillAsync()).Status);
        Assert.Equal(OwnedPendingServerVerification, (await service.PurchaseAsync()).Status);
    }

    [Fact]
    public async Task RestoreFindsOnlyAnActiveOwnedProLicence()
    {
        var store = new MicrosoftStoreStandIn { AppId = App };
        var service = new ProMicrosoftStoreService(store);
        // With the default license, restore reports NotOwned.
        Assert.Equal(NotOwned, (await service.RestoreAsync()).Status);
        store.License = new(true, [ProId + "/0010"]);
        Assert.Equal(OwnedPendingServerVerification, (await service.RestoreAsync()).Status);
        // Each of these is not owned: an inactive license, an active one holding only the refill
        // id, and an active one whose Pro entry has a different suffix.
        foreach (var license in new ProStoreLicenseSnapshot[] { new(false, [ProId + "/0010"]), new(true, [ProMicrosoftStoreIds.Refill + "/0010"]), new(true, [ProId + "/00-1"]) })
        {
            store.License = license;
            Assert.Equal(NotOwned, (await service.RestoreAsync()).Status);
        }
    }
}
