/*
 * Holds the Microsoft Store identifiers for the app, the Pro add-on and the refill add-on, the
 * statuses a Pro store check can end in, and a gateway contract. The gateway reads the current app
 * id, the Pro and refill offers and the current license, and requests either purchase. The two
 * purchase requests take no cancellation token, unlike the reads.
 */
namespace RenameAndReorder.Core;

public static class ProMicrosoftStoreIds
{
    public const string App = "YOUR_STORE_APP_ID", Pro = "9NPROXXXXXXX", Refill = "YOUR_STORE_REFILL_ID";
    public const string PackageFamily = "YOUR_PACKAGE_FAMILY_NAME";
}

public enum ProStoreStatus
{
    OfferAvailable, OwnedPendingServerVerification, PurchasePendingVerification, NotOwned,
    PurchaseNotCompleted, Unavailable, NetworkError, StoreError, WrongApp, Cancelled
}

public interface IProMicrosoftStoreGateway
{
    Task<string?> GetCurrentAppIdAsync(CancellationToken cancellationToken);
    Task<ProStoreOffer?> GetAvailableProOfferAsync(CancellationToken cancellationToken);
    Task<ProStoreOffer?> GetAvailableRefillOfferAsync(CancellationToken cancellationToken);
    Task<ProStorePurchaseResponse> RequestProPurchaseAsync();
    Task<ProStorePurchaseResponse> RequestRefillPurchaseAsync();
    Task<ProStoreLicenseSnapshot?> GetCurrentLicenseAsync(CancellationToken cancellationToken);
}
