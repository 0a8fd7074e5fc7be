/*
 * Wraps the Windows Store API to read the current app's Store id, the Pro durable and refill
 * consumable offers, the app license and a customer collections id, and to start purchases of
 * either add-on. Every Store call goes through Context(), which checks the thread, window,
 * elevation and package family, then lazily builds one StoreContext tied to the owner window and
 * reuses it. Store extended errors become ProStoreGatewayException with StoreError. Purchases
 * first await the authorization callback, then map the Store status onto ProStorePurchaseOutcome.
 */
using System.Windows;
using System.Windows.Interop;
using Windows.ApplicationModel;
using Windows.Services.Store;
using RenameAndReorder.Core;
using WinRT.Interop;

namespace RenameAndReorder;

/// <summary>MS Store implementation of Pro/refill gateway. Must run on the UI thread.</summary>
public sealed class ProMicrosoftStoreClient : IProMicrosoftStoreGateway
{
    private const string PackageFamilyName = ProMicrosoftStoreIds.PackageFamily;
    private const string AppStoreId = ProMicrosoftStoreIds.App;
    private const string ProStoreId = ProMicrosoftStoreIds.Pro;
    private const string RefillStoreId = ProMicrosoftStoreIds.Refill;

    /// <summary>
    /// Window whose dispatcher enforces UI-thread access and whose handle parents the Store
    /// dialogs.
    /// </summary>
    private readonly Window owner;
    /// <summary>
    /// Awaited before each purchase request, with true for a refill and false for Pro; when null,
    /// both purchase methods throw Unavailable.
    /// </summary>
    private readonly Func<bool, Task>? authorizePurchase;
    /// <summary>
    /// Set on the first Context() call that passes all checks, then reused for every later call.
    /// </summary>
    private StoreContext? context;

    public ProMicrosoftStoreClient(Window owner, Func<bool, Task>? authorizePurchase = null)
    {
        this.owner = owner;
        this.authorizePurchase = authorizePurchase;
    }

    public static bool IsStoreEdition
    {
        get
        {
            // Package.Current throws when the process has no package identity, so that case
            // reports false.
            try { return Package.Current.Id.FamilyName == PackageFamilyName; }
            catch { return false; }
        }
    }

    public async Task<string?> GetCollectionsIdAsync(ManagedStoreAssociation association, CancellationToken token)
    {
        // A null id also fails the comparison, so an unidentified app gets WrongApp as well.
        var currentStoreId = await GetCurrentAppIdAsync(token);
        if (currentStoreId != AppStoreId)
        {
            throw new ProStoreGatewayException(ProStoreStatus.WrongApp);
        }

        var result = await Context().GetCustomerCollectionsIdAsync(
            association.ServiceTicket, association.PublisherUserId).AsTask(token);
        return result;
    }

    public async Task<ProStoreOffer?> GetAvailableRefillOfferAsync(CancellationToken token)
    {
        // Only unmanaged consumables are asked for, and any extended error is thrown before the
        // results are read.
        var query = await Context().GetAssociatedStoreProductsAsync(new[] { "UnmanagedConsumable" }).AsTask(token);
        ThrowIfError(query.ExtendedError);
        // Both id and kind must match; with no match the method returns null instead of throwing.
        var p = query.Products.Values.FirstOrDefault(x =>
            x.StoreId == RefillStoreId &&
            x.ProductKind == "UnmanagedConsumable");
        if (p is null)
        {
            return null;
        }

        return new ProStoreOffer(p.StoreId, p.Title, p.Price.FormattedPrice, p.Price.CurrencyCode);
    }

    public async Task<ProStorePurchaseResponse> RequestRefillPurchaseAsync()
    {
        if (authorizePurchase is null)
        {
            throw new ProStoreGatewayException(ProStoreStatus.Unavailable);
        }
        // The callback runs before Context() checks anything, so it is awaited even when those
        // checks then throw.
        await authorizePurchase(true);
        var result = await Context().RequestPurchaseAsync(RefillStoreId);
        // Any status outside these five becomes Unknown.
        var outcome = result.Status switch
        {
            StorePurchaseStatus.Succeeded => ProStorePurchaseOutcome.Succeeded,
            StorePurchaseStatus.AlreadyPurchased => ProStorePurchaseOutcome.AlreadyPurchased,
            StorePurchaseStatus.NotPurchased => ProStorePurchaseOutcome.NotPurchased,
            StorePurchaseStatus.NetworkError => ProStorePurchaseOutcome.NetworkError,
            StorePurchaseStatus.ServerError => ProStorePurchaseOutcome.ServerError,
            _ => ProStorePurchaseOutcome.Unknown,
        };
        // The HResult travels with the outcome and is null when the Store reports no extended
        // error.
        return new ProStorePurchaseResponse(outcome, result.ExtendedError?.HResult);
    }

    private StoreContext Context()
    {
        // Throws InvalidOperationException when called off the owner window's dispatcher thread.
        owner.Dispatcher.VerifyAccess();
        // An unloaded window fails with Unavailable before any handle or context is created.
        if (!owner.IsLoaded)
        {
            throw new ProStoreGatewayException(ProStoreStatus.Unavailable);
        }
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        // A process in the Administrator role gets Unavailable and never reaches the Store.
        if (principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
        {
            throw new ProStoreGatewayException(ProStoreStatus.Unavailable);
        }
        string family;
        try { family = Package.Current.Id.FamilyName; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { throw new ProStoreGatewayException(ProStoreStatus.WrongApp, ex.HResult); }
        // The family check runs on every call, even after the context has been cached.
        if (family != PackageFamilyName)
        {
            throw new ProStoreGatewayException(ProStoreStatus.WrongApp);
        }
        if (context is null)
        {
            // EnsureHandle creates the window handle if it does not exist yet; a zero handle gives
            // Unavailable.
            var handle = new WindowInteropHelper(owner).EnsureHandle();
            if (handle == IntPtr.Zero)
            {
                throw new ProStoreGatewayException(ProStoreStatus.Unavailable);
            }
            var storeContext = StoreContext.GetDefault();
            // Binds the context to the owner window so a desktop process can show Store purchase
            // UI.
            InitializeWithWindow.Initialize(storeContext, handle);
            context = storeContext;
        }
        return context;
    }

    public async Task<string?> GetCurrentAppIdAsync(CancellationToken cancellationToken)
    {
        var result = await Context().GetStoreProductForCurrentAppAsync().AsTask(cancellationToken);
        ThrowIfError(result.ExtendedError);
        // Null when the Store returns no product for this app.
        return result.Product?.StoreId;
    }

    public async Task<ProStoreOffer?> GetAvailableProOfferAsync(CancellationToken cancellationToken)
    {
        var query = await Context().GetAssociatedStoreProductsAsync(new[] { "Durable" }).AsTask(cancellationToken);
        ThrowIfError(query.ExtendedError);
        // Same matching as the refill lookup, but for the Pro durable id.
        var product = query.Products.Values.FirstOrDefault(p =>
            p.StoreId == ProStoreId &&
            p.ProductKind == "Durable");
        if (product is null)
        {
            return null;
        }

        return new ProStoreOffer(product.StoreId, product.Title, product.Price.FormattedPrice, product.Price.CurrencyCode);
    }

    public async Task<ProStorePurchaseResponse> RequestProPurchaseAsync()
    {
        if (authorizePurchase is null)
        {
            throw new ProStoreGatewayException(ProStoreStatus.Unavailable);
        }
        await authorizePurchase(false);
        var result = await Context().RequestPurchaseAsync(ProStoreId);
        var outcome = result.Status switch
        {
            StorePurchaseStatus.Succeeded => ProStorePurchaseOutcome.Succeeded,
            StorePurchaseStatus.AlreadyPurchased => ProStorePurchaseOutcome.AlreadyPurchased,
            StorePurchaseStatus.NotPurchased => ProStorePurchaseOutcome.NotPurchased,
            StorePurchaseStatus.NetworkError => ProStorePurchaseOutcome.NetworkError,
            StorePurchaseStatus.ServerError => ProStorePurchaseOutcome.ServerError,
            _ => ProStorePurchaseOutcome.Unknown,
        };
        return new ProStorePurchaseResponse(outcome, result.ExtendedError?.HResult);
    }

    public async Task<ProStoreLicenseSnapshot> GetCurrentLicenseAsync(CancellationToken cancellationToken)
    {
        // Unlike the product queries, no extended error is checked here.
        var license = await Context().GetAppLicenseAsync().AsTask(cancellationToken);
        // Collects the SkuStoreId of every add-on license the Store returns.
        var addOns = license.AddOnLicenses.Values.Select(value => value.SkuStoreId).ToArray();
        return new ProStoreLicenseSnapshot(license.IsActive, addOns);
    }

    private static void ThrowIfError(Exception? error)
    {
        // A null error is the success path and returns without throwing.
        if (error is not null)
        {
            throw new ProStoreGatewayException(ProStoreStatus.StoreError, error.HResult);
        }
    }
}
