/*
 * Records for a managed account's state, a device sign-in start, a store association and a search
 * job, with JSON deserialization requiring the account fields marked JsonRequired. ManagedAccount
 * works out from its flags and capabilities whether a search may run and which purchase may be
 * offered.
 */
using System.Text.Json.Serialization;

namespace RenameAndReorder.Core;

public sealed record ManagedStorePurchaseAttempt(
    string RequestId,
    string Offer,
    string State,
    DateTimeOffset StartedAt,
    bool CanOpenPurchase = false);

public sealed record ManagedAccount(
    [property: JsonRequired] bool Pro,
    [property: JsonRequired] int AvailableSearches,
    [property: JsonRequired] int ReservedSearches,
    [property: JsonRequired] bool NeedsReview,
    string? Email,
    [property: JsonRequired] ManagedCapabilities Capabilities,
    string? PurchaseSource = null,
    [property: JsonRequired] bool StoreVerificationRequired = false,
    [property: JsonRequired] string? AccountId = null,
    [property: JsonRequired] bool PendingCheckout = false,
    [property: JsonRequired] ManagedStorePurchaseAttempt? PendingStorePurchase = null)
{
    /// <summary>
    /// A null Capabilities counts as no ManagedAi, so searching is refused; a Pro account with zero
    /// AvailableSearches also gets false.
    /// </summary>
    public bool CanSearch => Pro && !NeedsReview && AvailableSearches > 0 && (Capabilities?.ManagedAi ?? false);

    public bool CanBuy(bool refill, bool storeEdition)
    {
        // refill must equal Pro, so refills go only to Pro accounts and first purchases only to
        // non-Pro ones; any pending store attempt blocks a new purchase.
        if (NeedsReview || PendingStorePurchase is not null || Pro != refill || !(Capabilities?.ManagedAi ?? false))
        {
            return false;
        }
        // The store edition needs both purchase and restore; otherwise the checkout flag matching
        // refill or Pro decides.
        return storeEdition
            ? (Capabilities.StorePurchase && Capabilities.StoreRestore)
            : (refill ? Capabilities.CheckoutRefill : Capabilities.CheckoutPro);
    }
}
public sealed record ManagedDeviceStart(
    string DeviceCode,
    string UserCode,
    string VerificationUrl,
    int ExpiresIn,
    int Interval);

public sealed record ManagedStoreAssociation(
    string ServiceTicket,
    string PublisherUserId);

public sealed record ManagedSearchJob(
    string Id,
    string State,
    DateTimeOffset ExpiresAt,
    int MaxComparisons,
    int UsedComparisons,
    bool CreditCharged,
    string PromptVersion);
