/*
 * Holds the settings and per-file rows for a batch rename, and wraps a Microsoft Store gateway for
 * Pro and refill purchases. A rename plan can be applied only when it has no errors and at least
 * one row would actually move a file. Every Store call runs one at a time through a shared
 * semaphore and first checks that the running app has the required identity. Gateway offers,
 * purchase outcomes, license snapshots and exceptions are turned into ProStoreResult values with
 * user-facing messages. A purchase never reports plain success. At best it reports that Store
 * ownership is seen but still needs server verification.
 */
namespace RenameAndReorder.Core;

public sealed record RenameOptions
{
    public string BaseName { get; init; } = "Photos";
    public string SortKey { get; init; } = "capture";
    public bool Descending { get; init; }
    public bool GroupByCamera { get; init; }
    public bool NormalizeOffsets { get; init; }
    public TimeSpan AssumedOffset { get; init; }
    public MissingTimePolicy MissingTime { get; init; }
    public long Start { get; init; } = 1;
    public long Step { get; init; } = 1;
    public int Digits { get; init; } = 3;
    public string Separator { get; init; } = "_";
    public NumberStyle Style { get; init; }
    public string Template { get; init; } = "{name}_{n}";
}

/// <summary>
/// One row per photo in a plan. Status and HasError stay settable so they can be updated after the
/// row is built, while the other values are fixed at creation.
/// </summary>
public sealed class RenameRow
{
    public required Photo Photo { get; init; }
    public int Position { get; init; }
    public required string TargetPath { get; init; }
    public string OriginalName => Photo.FileName;
    public string NewName => Path.GetFileName(TargetPath);
    /// <summary>
    /// Placeholder shown when no time text is supplied for the row.
    /// </summary>
    public string TimeText { get; init; } = "—";
    public string Camera => Photo.CameraIdentity;
    public string Status { get; set; } = "Ready";
    public bool Missing { get; init; }
    public bool Excluded { get; init; }
    public bool HasError { get; set; }
    /// <summary>
    /// The comparison is ordinal, so a case-only rename such as "a.jpg" to "A.jpg" counts as a
    /// change. An excluded row never counts, even when its target path differs.
    /// </summary>
    public bool Changes => !Excluded && !string.Equals(Photo.Path, TargetPath, StringComparison.Ordinal);
}

public sealed record RenamePlan(IReadOnlyList<RenameRow> Rows, IReadOnlyList<string> Errors)
{
    /// <summary>
    /// A plan with zero errors but every row excluded or unchanged still gives false, so applying
    /// it would be a no-op.
    /// </summary>
    public bool CanApply => Errors.Count == 0 && Rows.Any(r => r.Changes);
}

public sealed record ProStoreResult(
    ProStoreStatus Status,
    string Message,
    ProStoreOffer? Offer = null,
    int? ErrorCode = null);

public sealed class ProStoreGatewayException : Exception
{
    public ProStoreGatewayException(ProStoreStatus status, int? errorCode = null)
        : base("Microsoft Store is unavailable.")
    {
        // Any status other than the four failure statuses, such as OfferAvailable, is replaced by
        // StoreError. This keeps RunAsync from reporting a success status that came from an
        // exception.
        Status = status is ProStoreStatus.Unavailable or ProStoreStatus.NetworkError
                 or ProStoreStatus.StoreError or ProStoreStatus.WrongApp
            ? status
            : ProStoreStatus.StoreError;
        ErrorCode = errorCode;
    }

    public ProStoreStatus Status { get; }
    public int? ErrorCode { get; }
}

public sealed class ProMicrosoftStoreService
{
    private const string FixerStoreId = ProMicrosoftStoreIds.Pro;
    private const string RefillStoreId = ProMicrosoftStoreIds.Refill;
    private const string RequiredAppIdentity = ProMicrosoftStoreIds.App;

    private IProMicrosoftStoreGateway gateway;
    /// <summary>
    /// Single-slot semaphore that serializes all public Store operations. A second call waits until
    /// the first finishes or its own token is cancelled.
    /// </summary>
    private readonly SemaphoreSlim operations = new(1, 1);

    public ProMicrosoftStoreService(IProMicrosoftStoreGateway gateway)
    {
        this.gateway = gateway;
    }

    public Task<ProStoreResult> GetOfferAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            // The identity check runs first, so a different app never reaches the offer query.
            if (!await IsOurAppAsync(cancellationToken)) return WrongApp();
            return OfferResult(await gateway.GetAvailableProOfferAsync(cancellationToken));
        }, cancellationToken);

    public Task<ProStoreResult> GetRefillOfferAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            if (!await IsOurAppAsync(cancellationToken)) return WrongApp();
            return OfferResult(await gateway.GetAvailableRefillOfferAsync(cancellationToken), refill: true);
        }, cancellationToken);

    public Task<ProStoreResult> RestoreAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            if (!await IsOurAppAsync(cancellationToken)) return WrongApp();
            return RestoreResult(await gateway.GetCurrentLicenseAsync(cancellationToken));
        }, cancellationToken);

    public Task<ProStoreResult> PurchaseRefillAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            if (!await IsOurAppAsync(cancellationToken)) return WrongApp();
            var offer = OfferResult(await gateway.GetAvailableRefillOfferAsync(cancellationToken), refill: true);
            if (offer.Status != ProStoreStatus.OfferAvailable) return offer;
            // Cancellation is honoured only up to this point. The purchase request itself gets no
            // token, so once it starts it runs to completion.
            cancellationToken.ThrowIfCancellationRequested();

            // Any failure during the purchase request is reported as pending rather than as an
            // error, because the purchase may already have gone through. The error code comes from
            // the gateway exception when there is one, otherwise from HResult.
            try { return MapPurchaseResponse(await gateway.RequestRefillPurchaseAsync()); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                var errorCode = ex is ProStoreGatewayException store ? store.ErrorCode : ex.HResult;
                return PurchasePending(errorCode);
            }
        }, cancellationToken);

    public Task<ProStoreResult> PurchaseAsync(CancellationToken cancellationToken = default) =>
        RunAsync(async () =>
        {
            if (!await IsOurAppAsync(cancellationToken)) return WrongApp();
            var offer = OfferResult(await gateway.GetAvailableProOfferAsync(cancellationToken));
            if (offer.Status != ProStoreStatus.OfferAvailable) return offer;
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                var purchase = await gateway.RequestProPurchaseAsync();
                var result = MapPurchaseResponse(purchase);
                // Only a pending result goes on to the license re-read. NotPurchased, NetworkError
                // and StoreError results are returned as they are.
                if (result.Status != ProStoreStatus.PurchasePendingVerification) return result;

                // CancellationToken.None is used so that the license check following a possibly
                // completed purchase is not abandoned by the caller's cancellation.
                var license = await gateway.GetCurrentLicenseAsync(CancellationToken.None);
                var restored = RestoreResult(license);
                // If the license now shows Pro, the owned-pending result replaces the pending one.
                // Otherwise the pending result keeps the purchase's own error code.
                return restored.Status == ProStoreStatus.OwnedPendingServerVerification
                    ? restored
                    : PurchasePending(purchase.ErrorCode);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                var errorCode = ex is ProStoreGatewayException store ? store.ErrorCode : ex.HResult;
                return PurchasePending(errorCode);
            }
        }, cancellationToken);

    private async Task<bool> IsOurAppAsync(CancellationToken token) =>
        string.Equals(
            await gateway.GetCurrentAppIdAsync(token),
            RequiredAppIdentity,
            StringComparison.Ordinal);

    /// <summary>
    /// An offer counts only if it is non-null, carries the store id expected for this kind of
    /// purchase, and has a non-blank price and currency code. For example, a refill offer returned
    /// for the Pro query gives Unavailable.
    /// </summary>
    private static ProStoreResult OfferResult(ProStoreOffer? offer, bool refill = false) =>
        offer is null ||
        offer.StoreId != (refill ? RefillStoreId : FixerStoreId) ||
        string.IsNullOrWhiteSpace(offer.FormattedPrice) ||
        string.IsNullOrWhiteSpace(offer.CurrencyCode)
            ? new(ProStoreStatus.Unavailable,
                refill ? "AI search refills are not available in Microsoft Store yet." :
                "Pro is not available to buy in Microsoft Store yet.")
            : new(ProStoreStatus.OfferAvailable,
                "Microsoft Store has a price for this purchase.", offer);

    /// <summary>
    /// Succeeded, AlreadyPurchased and any unlisted outcome all map to pending verification, so the
    /// Store's reply alone never marks the account as owning Pro.
    /// </summary>
    public static ProStoreResult MapPurchaseResponse(ProStorePurchaseResponse response) =>
        response.Outcome switch
        {
            ProStorePurchaseOutcome.Succeeded or ProStorePurchaseOutcome.AlreadyPurchased
                => PurchasePending(response.ErrorCode),
            ProStorePurchaseOutcome.NotPurchased
                => new(ProStoreStatus.PurchaseNotCompleted,
                    "The purchase was not completed.", ErrorCode: response.ErrorCode),
            ProStorePurchaseOutcome.NetworkError
                => new(
                    ProStoreStatus.NetworkError,
                    "Microsoft Store could not connect. Check your connection and restore your purchase before trying again.",
                    ErrorCode: response.ErrorCode),
            ProStorePurchaseOutcome.ServerError
                => new(ProStoreStatus.StoreError,
                    "Microsoft Store could not finish. Restore your purchase before trying again.", ErrorCode: response.ErrorCode),
            _ => PurchasePending(response.ErrorCode)
        };

    /// <summary>
    /// The app must be active and at least one owned durable SKU id must pass IsProSku. An empty
    /// SKU list gives NotOwned.
    /// </summary>
    public static ProStoreResult RestoreResult(ProStoreLicenseSnapshot license) =>
        license.AppIsActive && license.OwnedDurableSkuIds.Any(IsProSku)
            ? new(ProStoreStatus.OwnedPendingServerVerification,
                "Microsoft Store recognizes your Pro purchase. Your account and AI searches still need to be verified by our service.")
            : new(ProStoreStatus.NotOwned,
                "No active Pro purchase was found for this Microsoft Store account.");

    /// <summary>
    /// The value must be exactly 17 characters and begin with the Pro store id followed by a slash.
    /// The last four characters, from index 13 onward, must be ASCII letters or digits.
    /// </summary>
    private static bool IsProSku(string value) =>
        value is { Length: 17 } &&
        value.StartsWith(FixerStoreId + "/", StringComparison.Ordinal) &&
        value.AsSpan(13).IndexOfAnyExcept(
            "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz") < 0;

    private static ProStoreResult WrongApp() =>
        new(ProStoreStatus.WrongApp, "Open the Microsoft Store edition of Photo Time Fixer to check this purchase.");

    private static ProStoreResult PurchasePending(int? errorCode = null) =>
        new(ProStoreStatus.PurchasePendingVerification,
            "The purchase result still needs to be checked. Restore your purchase before trying to buy again. AI searches remain unavailable until your account is verified.",
            ErrorCode: errorCode);

    /// <summary>
    /// Catch order matters. Cancellation, whether from the wait or from a gateway call, becomes
    /// Cancelled. A gateway exception keeps its own clamped status. Any other exception except
    /// OutOfMemoryException becomes StoreError carrying its HResult.
    /// </summary>
    private async Task<ProStoreResult> RunAsync(
        Func<Task<ProStoreResult>> action, CancellationToken cancellationToken)
    {
        // Release is called only when WaitAsync actually succeeded. If the wait was cancelled, the
        // semaphore is not held, and releasing it anyway would throw SemaphoreFullException on
        // this one-slot semaphore.
        var entered = false;
        try
        {
            await operations.WaitAsync(cancellationToken);
            entered = true;
            return await action();
        }
        catch (OperationCanceledException)
        {
            return new(ProStoreStatus.Cancelled, "The Store check was cancelled.");
        }
        catch (ProStoreGatewayException ex)
        {
            return new(
                ex.Status,
                ex.Status == ProStoreStatus.WrongApp
                    ? WrongApp().Message
                    : "Microsoft Store could not be reached. Please try again later.",
                ErrorCode: ex.ErrorCode);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return new(ProStoreStatus.StoreError,
                "Microsoft Store could not finish this check. Please try again later.",
                ErrorCode: ex.HResult);
        }
        finally
        {
            if (entered) operations.Release();
        }
    }
}
