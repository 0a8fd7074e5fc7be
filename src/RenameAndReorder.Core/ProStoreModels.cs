/*
 * Records carrying store offer details, the current license state and the outcome of a purchase
 * attempt.
 */
namespace RenameAndReorder.Core;

public sealed record ProStoreOffer(string StoreId,string Title,string FormattedPrice,string CurrencyCode);
public sealed record ProStoreLicenseSnapshot(bool AppIsActive,IReadOnlyList<string> OwnedDurableSkuIds);
public sealed record ProStorePurchaseResponse(ProStorePurchaseOutcome Outcome,int? ErrorCode=null);
