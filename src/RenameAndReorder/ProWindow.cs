/*
 * Shows the Pro upgrade offer and an account card whose buttons sign in, buy, resume checkout,
 * restore Microsoft Store purchases and sign out through the shared account client. Every button
 * sends its work through Run, which allows one action at a time, disables the card, turns
 * exceptions into a status message and then calls Render. Render rebuilds the card from signedIn,
 * the two Store offers and the client's last account. Refresh runs once when the window loads, and
 * Buy re-reads purchases before choosing between the Store path and browser checkout. Closing the
 * window cancels the shared lifetime token, so pending work stops and no later render happens.
 */
using System.Diagnostics;
using System.Net;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using RenameAndReorder.Core;

namespace RenameAndReorder;

public sealed class ProWindow : Window {
    /// <summary>
    /// Render reads this client's LastAccount, PendingPurchase and pending checkout status after
    /// each action, so its state decides what the card offers.
    /// </summary>
    private readonly ManagedProClient account = ManagedProAccount.Client;
    /// <summary>
    /// Cleared and refilled by every Render call, and disabled by Run while an action is in
    /// progress.
    /// </summary>
    private readonly StackPanel accountBody = new();
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) };
    /// <summary>
    /// Cancelled when the window closes. Its token is passed to every action, and Run checks it to
    /// skip the cancellation message and the re-render.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    private readonly TextBlock price = new() { FontSize = 19, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 13, 0, 10) };
    private readonly TextBlock priceTax = ToolUi.Note("");
    private readonly TextBlock allowance;
    /// <summary>
    /// Offers stay null outside the Store edition, when the account lacks the StorePurchase
    /// capability, or until RefreshStoreOffers fills them. While they are null, Render falls back
    /// to generic price text.
    /// </summary>
    private ProStoreOffer? storeProOffer;
    private ProStoreOffer? storeRefillOffer;
    /// <summary>
    /// Set only by Run. A click while it is true is ignored, not queued.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Set from HasSessionAsync on refresh and after sign-in, and cleared on sign-out or an
    /// Unauthorized service error. When it is false, Render shows the sign-in card.
    /// </summary>
    private bool signedIn;

    public ProWindow() {
        Title = "Pro · Photo Time Fixer";
        Width = 590;
        Height = 610;
        MinWidth = 450;
        MinHeight = 390;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        DockPanel root = new() { Margin = new Thickness(28) };
        Button close = new() { Content = "Back to my photos", IsCancel = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, Margin = new Thickness(0, 20, 0, 0) };
        close.SetResourceReference(StyleProperty, "PrimaryButton");
        close.Click += (_, _) => Close();
        DockPanel.SetDock(close, Dock.Bottom);

        StackPanel content = new();
        content.Children.Add(new TextBlock {
            Text = "A little help matching camera times", FontSize = 25, FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        content.Children.Add(price);
        content.Children.Add(priceTax);
        allowance = ToolUi.Note("");
        content.Children.Add(allowance);
        content.Children.Add(ToolUi.Note("Find photos of a shared moment and get an estimate of how far each camera's time is ahead or behind. You can fine-tune every suggestion before saving."));
        content.Children.Add(ToolUi.Note("All AI features require a verified Pro purchase. You never need your own AI service key."));

        // The panel contents are created from signed-in account data and rebuilt after every action.
        Border accountCard = new() { Child = accountBody, Margin = new Thickness(0, 8, 0, 10) };
        accountCard.SetResourceReference(StyleProperty, "Card");
        content.Children.Add(accountCard);
        content.Children.Add(status);
        // Polite lets screen readers announce each new status message without interrupting the
        // user.
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);
        content.Children.Add(ToolUi.Note("Manual time adjustments, renaming, photo-detail editing, other photo tools, and backup and restore are free. You can use them without signing in."));

        root.Children.Add(close);
        root.Children.Add(new ScrollViewer {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        });
        Content = root;
        // The first refresh goes through Run like any button, so it also disables the card and
        // reports failures in the status line.
        Loaded += async (_, _) => await Run(Refresh);
        Closed += (_, _) => lifetime.Cancel();
        // Renders before the first refresh. With the offers null and signedIn false, it shows
        // generic prices and, if the client is configured, the sign-in card until Refresh
        // completes.
        Render();
    }

    private void Render() {
        accountBody.Children.Clear();
        bool storeEdition = ProMicrosoftStoreClient.IsStoreEdition;
        // Store edition without a loaded offer gives "Pro · One-time upgrade". With an offer
        // priced "€4.99" it gives "Pro · €4.99 once". Any other edition shows the fixed US price.
        price.Text = storeEdition ? storeProOffer == null ? "Pro · One-time upgrade" : $"Pro · {storeProOffer.FormattedPrice} once" : "Pro · US $5 once";
        priceTax.Text = storeEdition
            ? "Microsoft Store shows your local total, including any applicable tax, before you confirm."
            : "Prices are in US dollars, before any applicable tax. Checkout shows the total before you confirm.";
        allowance.Text = storeEdition
            ? storeRefillOffer == null
                ? "Includes 10 AI searches. Optional packs of 10 more searches are priced by Microsoft Store. No subscription."
                : $"Includes 10 AI searches. Add 10 more for {storeRefillOffer.FormattedPrice} whenever you need them. No subscription."
            : "Includes 10 AI searches. Add 10 more for US $5 whenever you need them. No subscription.";

        // The unconfigured and signed-out states return early, so neither shows the Refresh,
        // Restore or sign-out controls.
        if (!account.IsConfigured) {
            accountBody.Children.Add(Heading("Purchases are being set up"));
            accountBody.Children.Add(ToolUi.Note("The account service is not connected in this preview. Buying, restoring and AI searches will become available after both purchase options have been tested."));
            return;
        }

        if (!signedIn) {
            accountBody.Children.Add(Heading("Keep your Pro upgrade with you"));
            accountBody.Children.Add(ToolUi.Note("Sign in securely in your browser to use your purchase and remaining searches on another computer."));
            accountBody.Children.Add(Action("Sign in", async token => {
                // The callback shows the approval code next to the opened browser page so the user
                // can match the two. If SignInAsync throws, signedIn stays false and Run reports
                // the error.
                await account.SignInAsync((url, code) => {
                    status.Text = $"Finish signing in in your browser. Check that the approval code is {code}.";
                    Open(url);
                }, token);
                // Set before Refresh so the card shows the account view. Refresh then re-checks
                // the session and may clear it again.
                signedIn = true;
                await Refresh(token);
            }));
            return;
        }

        ManagedAccount? current = account.LastAccount;
        accountBody.Children.Add(Heading(current?.Pro == true ? "Pro is connected" : "Your account"));
        if (!string.IsNullOrWhiteSpace(current?.Email)) {
            accountBody.Children.Add(ToolUi.Note(current.Email));
        }
        // Example: 1200 available and 2 reserved gives "1,200 AI searches ready · 2 in progress"
        // under an English culture. With none reserved, the suffix is empty.
        accountBody.Children.Add(ToolUi.Note(current?.Pro == true
            ? $"{current.AvailableSearches:N0} AI searches ready{(current.ReservedSearches > 0 ? $" · {current.ReservedSearches:N0} in progress" : "")}"
            : "Refresh your account after finishing a purchase."));
        if (current?.NeedsReview == true) {
            accountBody.Children.Add(ToolUi.Note("A purchase needs a review. Your free tools remain available."));
        }

        // A Pro account is offered a refill and any other account the upgrade, so refill also
        // picks which Store offer is priced. In the Store edition, the button needs that offer to
        // have loaded.
        bool refill = current?.Pro == true;
        ProStoreOffer? offer = refill ? storeRefillOffer : storeProOffer;
        bool buyable = current?.CanBuy(refill, storeEdition) == true
                       && (!storeEdition || offer != null);
        // The branches below are checked in order: Store pending first, then web pending, then
        // buyable. A pending purchase of either kind hides the buy button.
        bool pendingStore = current?.PendingStorePurchase != null;
        bool pendingWeb = account.PendingPurchase != null || current?.PendingCheckout == true;
        if (pendingStore) {
            accountBody.Children.Add(ToolUi.Note("A Microsoft Store purchase is still being checked. No new purchase will open until this is resolved."));
            accountBody.Children.Add(ToolUi.Note(storeEdition
                ? "Choose Restore Store purchases to check for it. If you cancelled or it remains unresolved, contact support before buying again."
                : "Open the Microsoft Store edition and choose Restore Store purchases. If you cancelled or it remains unresolved, contact support before buying again."));
            accountBody.Children.Add(Action("Get purchase help", _ => {
                Open(new Uri(account.Configuration.Website, "/support/"));
                return Task.CompletedTask;
            }));
        } else if (pendingWeb) {
            // When the client holds no pending purchase and only the account reports
            // PendingCheckout, the kind is taken to be whatever this account would buy now.
            bool samePurchase = account.PendingPurchase?.Refill ?? refill;
            // Resuming needs all of these: no review, a Pro state that still fits the pending kind
            // (a refill needs Pro, an upgrade needs non-Pro), managed AI, and the matching
            // checkout capability. A null account fails the pattern.
            bool canResume = current is { NeedsReview: false }
                             && current.Pro == samePurchase
                             && current.Capabilities?.ManagedAi == true
                             && (samePurchase ? current.Capabilities.CheckoutRefill : current.Capabilities.CheckoutPro);
            accountBody.Children.Add(ToolUi.Note(canResume
                ? "A previous purchase is still open or being checked. Finish it in your browser, then refresh your account."
                : "A previous purchase is saved, but checkout is unavailable right now. You can still refresh your account or use the free tools."));
            // Retry is offered for a checkout the service has not started. Continue is offered
            // only when the checkout is pending and a URL exists to reopen.
            if (canResume && (account.PendingPurchaseStatus == "not_started"
                              || (account.PendingPurchaseStatus == "pending" && account.PendingPurchaseUrl != null))) {
                accountBody.Children.Add(Action(account.PendingPurchaseStatus == "not_started" ? "Retry checkout" : "Continue checkout", async token => {
                    Open(await account.ContinueCheckoutAsync(token));
                    status.Text = "Your existing checkout is open in your browser. Refresh your account after finishing.";
                }));
            }
        } else if (buyable) {
            // The offer! access cannot be null here, because in the Store edition buyable already
            // required a loaded offer.
            accountBody.Children.Add(Action(refill ? $"Add 10 searches · {(storeEdition ? offer!.FormattedPrice : "US $5")}" : $"Get Pro · {(storeEdition ? offer!.FormattedPrice : "US $5")} once",
                token => Buy(refill, storeEdition, token)));
        } else {
            accountBody.Children.Add(ToolUi.Note("Purchases are not available right now. You can still check your account or use the free tools."));
        }

        WrapPanel secondary = new();
        secondary.Children.Add(Action("Refresh account", Refresh));
        // Shown only when the capability allows it, since RestoreStore throws without it.
        if (storeEdition && current?.Capabilities?.StoreRestore == true) {
            secondary.Children.Add(Action("Restore Store purchases", RestoreStore));
        }
        accountBody.Children.Add(secondary);

        StackPanel tucked = new();
        tucked.Children.Add(ToolUi.Note("Use the same account on your other computers. Signing out never changes your photos."));
        tucked.Children.Add(Action("Sign out on this computer", async token => {
            // The finally clears signedIn even if SignOutAsync throws, so the re-rendered card
            // asks for sign-in either way. The success message is set only when the call returned.
            try {
                await account.SignOutAsync(token);
            } finally {
                signedIn = false;
            }
            status.Text = "Signed out. Your free photo tools are ready.";
        }));
        accountBody.Children.Add(new Expander {
            Header = "Account options",
            Content = tucked,
            Margin = new Thickness(0, 8, 0, 0)
        });
    }

    /// <summary>
    /// Clears both offers first, so a signed-out, unconfigured or failed refresh leaves Render with
    /// generic prices. After that it checks the session, refreshes purchases, loads offers and sets
    /// the status.
    /// </summary>
    private async Task Refresh(CancellationToken token) {
        storeProOffer = null;
        storeRefillOffer = null;
        if (!account.IsConfigured) {
            return;
        }
        signedIn = await account.HasSessionAsync(token);
        if (!signedIn) {
            return;
        }
        ManagedAccount fresh = await account.RefreshPurchasesAsync(token);
        await RefreshStoreOffers(fresh, token);
        // Status priority: a pending Store purchase first, then an open web checkout, then Pro,
        // then a plain account.
        status.Text = fresh.PendingStorePurchase != null
            ? "Your Microsoft Store purchase is still being checked. Restore Store purchases before buying again."
            : account.PendingPurchase != null || fresh.PendingCheckout
            ? "Your previous purchase is still open. Continue checkout or refresh after finishing in your browser."
            : fresh.Pro
                ? "Your purchase and search balance have been checked."
                : "Your account has been checked. A completed purchase may take a moment to appear.";
    }

    private async Task RefreshStoreOffers(ManagedAccount fresh, CancellationToken token) {
        // Reset first so offers from an earlier account state do not carry over when the edition
        // or capability no longer allows Store purchases.
        storeProOffer = null;
        storeRefillOffer = null;
        if (!ProMicrosoftStoreClient.IsStoreEdition || fresh.Capabilities?.StorePurchase != true) {
            return;
        }
        var storeOffers = new ProMicrosoftStoreService(new ProMicrosoftStoreClient(this, null));
        storeProOffer = (await storeOffers.GetOfferAsync(token)).Offer;
        storeRefillOffer = (await storeOffers.GetRefillOfferAsync(token)).Offer;
    }

    private async Task Buy(bool refill, bool storeEdition, CancellationToken token) {
        // Re-reads purchases instead of trusting the rendered card, which may have been built from
        // older account data.
        ManagedAccount fresh = await account.RefreshPurchasesAsync(token);
        // A review may clear without a completed upgrade, and an older purchase may be waiting elsewhere.
        // Avoid starting a replacement purchase while any pending purchase is still present.
        if (account.PendingPurchase != null || fresh.PendingCheckout) {
            throw new ManagedServiceException("checkout_already_open");
        }
        // Re-checked on the fresh account. If eligibility changed since rendering, Run's re-render
        // shows the current options.
        if (!fresh.CanBuy(refill, storeEdition)) {
            status.Text = "Your account changed. Please check the current options.";
            return;
        }
        if (storeEdition) {
            if (fresh.Capabilities?.StorePurchase != true) {
                return;
            }
            // The saved balance detects a restore that finds an unrecorded purchase. For an
            // upgrade, Pro turning true makes Pro != refill. For a refill, a balance rising from 3
            // to 13 exceeds the old value. Either way no new purchase starts.
            int oldBalance = fresh.AvailableSearches;
            await RestoreStore(token);
            // Takes the account from LastAccount after the restore, because RestoreStore has just
            // updated the purchase state.
            fresh = account.LastAccount!;
            if (fresh.Pro != refill || fresh.AvailableSearches > oldBalance) {
                status.Text = "A previous Store purchase was found. Your current searches are ready.";
                return;
            }
            if (!fresh.CanBuy(refill, true)) {
                status.Text = "Purchases are unavailable right now. Your free tools are ready.";
                return;
            }
            // The Store client gets a callback that registers the attempt with the account service
            // through BeginStorePurchaseAsync, with the refill flag supplied by the client.
            var store = new ProMicrosoftStoreService(new ProMicrosoftStoreClient(this, isRefill => account.BeginStorePurchaseAsync(isRefill, token)));
            ProStoreResult result = refill ? await store.PurchaseRefillAsync(token) : await store.PurchaseAsync(token);
            status.Text = result.Message;
            // Windows may fail before a user can respond. Record that outcome safely; any other unknown
            // local error keeps the pending purchase for a later restore.
            if (result.Status == ProStoreStatus.PurchaseNotCompleted
                && result.ErrorCode == null
                && account.LastAccount?.PendingStorePurchase is { } failedStore) {
                // Uses its own 30-second token instead of the window's, so closing the window does
                // not cancel recording the outcome.
                using var attemptTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                await account.RecordStoreNotPurchasedAsync(failedStore.RequestId, attemptTimeout.Token);
            } else if (result.Status is ProStoreStatus.OwnedPendingServerVerification or ProStoreStatus.PurchasePendingVerification) {
                await RestoreStore(token);
            }
            return;
        }
        // Browser checkout needs the capability that matches the purchase kind. Without it nothing
        // opens, and the card is rebuilt after Run finishes.
        if ((refill ? fresh.Capabilities?.CheckoutRefill : fresh.Capabilities?.CheckoutPro) != true) {
            return;
        }
        // The browser only opens the checkout page. Pro or searches appear after a later Refresh
        // account.
        Open(await account.BeginCheckoutAsync(refill, token));
        status.Text = "Finish the purchase in your browser, then choose Refresh account. Opening checkout does not activate Pro or add searches.";
    }

    /// <summary>
    /// Needs a previously loaded account with StoreRestore. It gets the Store association from the
    /// service, then a collections ID from the Store client, then has the service restore with it,
    /// and finally reloads offers because capabilities may have changed.
    /// </summary>
    private async Task RestoreStore(CancellationToken token) {
        ManagedAccount current = account.LastAccount ?? throw new ManagedServiceException("store_verification_unavailable");
        if (current.Capabilities?.StoreRestore != true) {
            throw new ManagedServiceException("store_verification_unavailable");
        }
        ManagedStoreAssociation association = await account.StoreAssociationAsync(token);
        string collectionsId = await new ProMicrosoftStoreClient(this, null).GetCollectionsIdAsync(association, token);
        ManagedAccount fresh = await account.RestoreStoreAsync(collectionsId, token);
        await RefreshStoreOffers(fresh, token);
        status.Text = account.LastAccount?.PendingStorePurchase != null
            ? "The Store purchase has not been confirmed yet. No new purchase will open. If this remains unresolved, contact support."
            : "Microsoft Store purchases were checked by our service. Your current search balance is shown above.";
    }

    /// <summary>
    /// The single entry point for account work. It skips overlapping runs, maps each failure type
    /// to a user-facing status, and always re-enables and re-renders the card unless the window has
    /// closed.
    /// </summary>
    private async Task Run(Func<CancellationToken, Task> work) {
        if (busy) {
            return;
        }
        busy = true;
        accountBody.IsEnabled = false;
        try {
            await work(lifetime.Token);
        } catch (OperationCanceledException) {
            // A cancellation caused by closing the window stays silent because the window is gone.
            if (!lifetime.IsCancellationRequested) {
                status.Text = "The account check was cancelled.";
            }
        } catch (ManagedServiceException ex) {
            // A 401 means the session ended, so the rebuilt card returns to sign-in.
            if (ex.StatusCode == HttpStatusCode.Unauthorized) {
                signedIn = false;
            }
            status.Text = ex.Message; // Service messages are non-sensitive and already product-level.
        } catch (ProStoreGatewayException ex) {
            // Do not present opaque COM details as account truth or disclose a device identifier.
            status.Text = ex.Status == ProStoreStatus.WrongApp
                ? "Open the Microsoft Store edition to restore this purchase."
                : "Microsoft Store could not check your purchase. Try Restore Store purchases again before buying.";
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            status.Text = "This account action could not finish. Your photos are unchanged. Please try again later.";
        } finally {
            busy = false;
            accountBody.IsEnabled = true;
            // Skipped after closing so the controls of a closed window are not rebuilt.
            if (!lifetime.IsCancellationRequested) {
                Render();
            }
        }
    }

    /// <summary>
    /// The button's accessible name matches its visible text, and each click runs its work through
    /// Run with the window's lifetime token.
    /// </summary>
    private Button Action(string text, Func<CancellationToken, Task> work) {
        Button button = new() { Content = text, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new Thickness(0, 8, 10, 0) };
        AutomationProperties.SetName(button, text);
        button.Click += async (_, _) => await Run(work);
        return button;
    }

    private static TextBlock Heading(string text) => new() {
        Text = text,
        FontSize = 16,
        FontWeight = FontWeights.SemiBold,
        TextWrapping = TextWrapping.Wrap
    };

    /// <summary>
    /// UseShellExecute lets the shell open the URL in the default browser instead of treating it as
    /// an executable.
    /// </summary>
    private static void Open(Uri uri) => Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
}
