// Stands in for the Microsoft Store (Windows.Services.Store behind the app's ProMicrosoftStoreClient), which exists only
// for the Store edition on Windows. Unless a test sets otherwise it is a Store where this is not the Store app, nothing
// is offered, a purchase is not completed and nothing is owned. A Pro purchase that succeeds is owned afterwards.
using RenameAndReorder.Core;

namespace RenameAndReorder.Stubs;

public sealed class MicrosoftStoreStandIn : IProMicrosoftStoreGateway
{
    public string? AppId { get; set; }
    public ProStoreOffer? ProOffer { get; set; }
    public ProStoreOffer? RefillOffer { get; set; }
    public ProStorePurchaseResponse PurchaseResponse { get; set; } = new(ProStorePurchaseOutcome.NotPurchased);
    /// <summary>When set, a purchase request fails with this instead of answering.</summary>
    public Exception? PurchaseFailure { get; set; }
    public ProStoreLicenseSnapshot License { get; set; } = new(true, []);

    public Task<string?> GetCurrentAppIdAsync(CancellationToken cancellationToken) => Task.FromResult(AppId);
    public Task<ProStoreOffer?> GetAvailableProOfferAsync(CancellationToken cancellationToken) => Task.FromResult(ProOffer);
    public Task<ProStoreOffer?> GetAvailableRefillOfferAsync(CancellationToken cancellationToken) => Task.FromResult(RefillOffer);
    public Task<ProStorePurchaseResponse> RequestProPurchaseAsync()
    {
        if (PurchaseFailure is null && PurchaseResponse.Outcome == ProStorePurchaseOutcome.Succeeded)
            License = License with { OwnedDurableSkuIds = [.. License.OwnedDurableSkuIds, ProMicrosoftStoreIds.Pro + "/0010"] };
        return Purchase();
    }
    public Task<ProStorePurchaseResponse> RequestRefillPurchaseAsync() => Purchase();
    public Task<ProStoreLicenseSnapshot?> GetCurrentLicenseAsync(CancellationToken cancellationToken) => Task.FromResult<ProStoreLicenseSnapshot?>(License);

    Task<ProStorePurchaseResponse> Purchase() =>
        PurchaseFailure is null ? Task.FromResult(PurchaseResponse) : Task.FromException<ProStorePurchaseResponse>(PurchaseFailure);
}
