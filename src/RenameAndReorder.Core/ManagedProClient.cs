/*
 * Talks to a managed account service over JSON HTTP: device-code sign-in, token refresh, account
 * loading, web and store purchases, and starting search jobs. Every request goes through
 * SendAsync, which bounds time and response size, attaches a bearer token from AccessTokenAsync
 * when asked, and turns failures into ManagedServiceException codes. The session lives in the
 * injected store, and the sessionOperation semaphore serializes the refreshes, saves and clears
 * that AccessTokenAsync, SignInAsync and SignOutAsync make. Purchase state is cached in
 * LastAccount and the PendingPurchase properties: GetAccountAsync reloads the account,
 * RefreshPurchasesAsync settles a saved web checkout against it, and the checkout and store
 * purchase methods call that first.
 */
using System.Net.Http.Headers;
using System.Net;
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenameAndReorder.Core;

public sealed partial class ManagedProClient
{
    private readonly HttpClient http;
    private readonly IManagedSessionStore store;
    /// <summary>
    /// Per-request time budget; null means 100 seconds, and SendAsync rejects values outside (0, 5
    /// minutes] on each call rather than here.
    /// </summary>
    private readonly TimeSpan? timeout;
    /// <summary>
    /// Held by AccessTokenAsync, the sign-in save and SignOutAsync, so two callers cannot refresh
    /// with the same refresh token or save a session over a sign-out.
    /// </summary>
    private readonly SemaphoreSlim sessionOperation = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading, matching the
    /// anonymous request bodies below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public ManagedProClient(ManagedProConfiguration configuration, HttpClient http, IManagedSessionStore store, TimeSpan? requestTimeout = null)
    { this.http = http; this.store = store; timeout = requestTimeout; Configuration = configuration; }
    public ManagedProConfiguration Configuration { get; }
    public ManagedAccount? LastAccount { get; private set; }
    /// <summary>
    /// The saved web checkout attempt for the current account, its status (null, "not_started",
    /// "unknown" or "pending") and the URL handed out for it.
    /// </summary>
    public ManagedCheckoutAttempt? PendingPurchase { get; private set; }
    public string? PendingPurchaseStatus { get; private set; }
    public Uri? PendingPurchaseUrl { get; private set; }
    public bool IsConfigured => Configuration.IsConfigured;
    /// <summary>
    /// True when configured and the store holds any session; the session's tokens are not checked
    /// here.
    /// </summary>
    public async Task<bool> HasSessionAsync(CancellationToken token = default) => IsConfigured && await store.LoadAsync(token) is not null;

    public async Task SignInAsync(Action<Uri, string> openBrowser, CancellationToken token = default)
    {
        // 32 random bytes encode to a 43-character verifier; only its SHA-256 challenge goes to
        // start, and the verifier itself is sent with each poll.
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        var start = await SendAsync<ManagedDeviceStart>(HttpMethod.Post, "/api/device/start", new { challenge }, false, token);
        // Rejects start replies outside these bounds before opening anything: e.g. ExpiresIn 600
        // with Interval 5 passes and allows about 120 polls; the device code must also pass
        // SafeSecret.
        if (start.ExpiresIn is < 30 or > 1800 || start.Interval is < 1 or > 30 || !SafeSecret(start.DeviceCode) || string.IsNullOrWhiteSpace(start.UserCode))
            throw Invalid();
        // The caller gets the verification page mapped by the configuration plus the code the user
        // must confirm there.
        openBrowser(Configuration.AccountBrowserUri(start.VerificationUrl), start.UserCode);
        var until = DateTimeOffset.UtcNow.AddSeconds(start.ExpiresIn);
        while (DateTimeOffset.UtcNow < until)
        {
            // Waits before each poll, so the first poll comes one interval after the browser
            // opens; cancelling the token ends the wait with an OperationCanceledException.
            await Task.Delay(TimeSpan.FromSeconds(start.Interval), token);
            // Error replies such as a denial raise ManagedServiceException from SendAsync and end
            // sign-in.
            using var result = await SendAsync<JsonDocument>(HttpMethod.Post, "/api/device/poll", new { deviceCode = start.DeviceCode, verifier }, false, token);
            // Any reply without status "pending" is treated as finished and must carry a full
            // session, or ReadSession throws.
            if (result.RootElement.TryGetProperty("status", out var pending) && pending.GetString() == "pending") continue;
            var session = ReadSession(result.RootElement);
            await sessionOperation.WaitAsync(token);
            try { await store.SaveAsync(session, token); }
            finally { sessionOperation.Release(); }
            // Loads the account right away, which uses the new access token and fills LastAccount
            // and PendingPurchase.
            await GetAccountAsync(token);
            return;
        }
        // Reached only when polling outlasts ExpiresIn without receiving a session.
        throw new ManagedServiceException("device_expired");
    }
    public async Task SignOutAsync(CancellationToken token = default)
    {
        await sessionOperation.WaitAsync(token);
        try
        {
            var session = await store.LoadAsync(token);
            try
            {
                // Revoking is attempted only with a session and configuration; if it throws, the
                // finally block still clears everything locally.
                if (session is not null && IsConfigured) await SendAsync<JsonElement>(HttpMethod.Post, "/api/device/revoke", new { refreshToken = session.RefreshToken }, false, token);
            }
            finally
            {
                // CancellationToken.None so the local sign-out completes even when the caller's
                // token was cancelled or the revoke failed.
                await store.ClearAsync(CancellationToken.None);
                LastAccount = null;
                PendingPurchase = null;
                PendingPurchaseStatus = null;
                PendingPurchaseUrl = null;
            }
        }
        finally { sessionOperation.Release(); }
    }
    public async Task<ManagedAccount> GetAccountAsync(CancellationToken token = default)
    {
        // Cleared first so a failed load leaves no stale account behind; the previous id decides
        // below whether the checkout status belonged to another account.
        var previousAccountId = LastAccount?.AccountId;
        LastAccount = null;
        var account = await SendAsync<ManagedAccount>(HttpMethod.Get, "/api/account", null, true, token);
        // Negative counts, a missing or malformed id, missing capabilities or an invalid store
        // attempt reject the whole reply.
        if (account.AvailableSearches < 0 || account.ReservedSearches < 0) throw Invalid();
        if (account.AccountId is null || !SafeId(account.AccountId) || account.Capabilities is null) throw Invalid();
        var pending = account.PendingStorePurchase;
        if (pending is not null && !ValidStoreAttempt(pending)) throw Invalid();
        // A different account, or the first load when there was none, drops status and URL because
        // they belonged to an earlier checkout.
        if (previousAccountId != account.AccountId) { PendingPurchaseStatus = null; PendingPurchaseUrl = null; }
        // The saved attempt is looked up by account id; a store without checkout recovery always
        // yields null.
        PendingPurchase = account.AccountId is null || store is not IManagedCheckoutStore recovery ? null : await recovery.LoadAsync(account.AccountId, token);
        LastAccount = account;
        return account;
    }

    public async Task<Uri> ContinueCheckoutAsync(CancellationToken token = default)
    {
        // The refresh sets the status: "pending" while the service shows an open checkout,
        // "not_started" for a saved attempt not yet completed, otherwise cleared.
        var account = await RefreshPurchasesAsync(token);
        var checkout = PendingPurchase;
        // Without a saved attempt this checks the refill offer for a Pro account and the Pro offer
        // otherwise; with one, its own offer.
        RequireOffer(account, checkout?.Refill ?? account.Pro);
        // Reopens only an attempt the service does not show as open, reusing its saved request id
        // instead of making a new one.
        if (PendingPurchaseStatus == "not_started" && checkout is not null && !account.PendingCheckout)
        {
            // Marked "unknown" while the URL request is in flight, so a failure leaves the status
            // neither "not_started" nor "pending".
            PendingPurchaseStatus = "unknown";
            PendingPurchaseUrl = await CheckoutUrlAsync(checkout.Refill, checkout.RequestId, token);
            // Persisted as opened before the status becomes "pending", so after a restart a refill
            // attempt counts as settled once its checkout closes.
            await ((IManagedCheckoutStore)store).SaveAsync(PendingPurchase = checkout with { Opened = true }, token);
            PendingPurchaseStatus = "pending";
        }
        // When the refresh found an open checkout it returned early and kept the earlier URL, so
        // the same link is handed out again; with no URL, e.g. after a restart, this throws.
        if (PendingPurchaseStatus == "pending" && PendingPurchaseUrl is not null) return PendingPurchaseUrl;
        throw new ManagedServiceException("checkout_already_open");
    }

    public async Task<Uri> BeginCheckoutAsync(bool refill, CancellationToken token = default)
    {
        var account = await RefreshPurchasesAsync(token);
        // Web checkout needs a store that can persist the attempt across restarts.
        if (account.AccountId is null || store is not IManagedCheckoutStore recovery)
            throw new ManagedServiceException("checkout_recovery_unavailable");
        RequireOffer(account, refill);
        // One web checkout at a time, whether saved locally or open on the service.
        if (PendingPurchase is not null || account.PendingCheckout) throw new ManagedServiceException("checkout_already_open");
        var attempt = new ManagedCheckoutAttempt(account.AccountId, refill, Guid.NewGuid().ToString("N"));
        // Saved before the URL is requested, so an attempt interrupted mid-request is still found
        // on the next refresh; it is saved again as opened once the URL has arrived.
        await recovery.SaveAsync(attempt, token);
        PendingPurchase = attempt;
        PendingPurchaseStatus = "unknown";
        var url = await CheckoutUrlAsync(refill, attempt.RequestId, token);
        await recovery.SaveAsync(PendingPurchase = attempt with { Opened = true }, token);
        PendingPurchaseUrl = url;
        PendingPurchaseStatus = "pending";
        return url;
    }

    /// <summary>Loads the account and settles the saved web checkout attempt against it.</summary>
    public async Task<ManagedAccount> RefreshPurchasesAsync(CancellationToken token = default)
    {
        var account = await GetAccountAsync(token);
        var checkout = PendingPurchase;
        // No saved attempt: nothing to settle, and status and URL are dropped.
        if (checkout is null) { PendingPurchaseStatus = null; PendingPurchaseUrl = null; return account; }
        // Still open on the service: keep the attempt and the current URL by returning before the
        // URL is cleared.
        if (account.PendingCheckout) { PendingPurchaseStatus = "pending"; return account; }
        // A Pro purchase is done once the account is Pro; a refill once its opened checkout has closed, also after a restart.
        if (checkout.Refill ? checkout.Opened || PendingPurchaseStatus == "pending" : account.Pro)
        {
            // Example: a saved Pro attempt is removed from the store once the account is Pro;
            // while the account is not Pro it becomes "not_started" so ContinueCheckoutAsync can
            // reopen it.
            await ((IManagedCheckoutStore)store).ClearAsync(checkout.AccountId, checkout.RequestId, token);
            PendingPurchase = null;
            PendingPurchaseStatus = null;
        }
        else PendingPurchaseStatus = "not_started";
        // A URL survives only while the checkout is open on the service.
        PendingPurchaseUrl = null;
        return account;
    }

    private async Task<Uri> CheckoutUrlAsync(bool refill, string requestId, CancellationToken token)
    {
        using var result = await SendAsync<JsonDocument>(HttpMethod.Post, "/api/checkout", new { offer = refill ? "refill" : "pro", requestId }, true, token);
        // The reply must carry url, and CheckoutUri accepts only an https address on the default
        // port of one fixed checkout host, without user info.
        if (!result.RootElement.TryGetProperty("url", out var value)) throw Invalid();
        return CheckoutUri(value.GetString());
    }
    /// <summary>
    /// Authenticated POST with an empty JSON object as its body.
    /// </summary>
    public Task<ManagedStoreAssociation> StoreAssociationAsync(CancellationToken token = default) => SendAsync<ManagedStoreAssociation>(HttpMethod.Post, "/api/store/associate", new { }, true, token);
    public async Task<ManagedStorePurchaseAttempt> BeginStorePurchaseAsync(bool refill, CancellationToken token = default)
    {
        var account = await RefreshPurchasesAsync(token);
        // Refuses while a store purchase or any web checkout is pending, or when the account
        // cannot buy this offer through the store path.
        if (account.PendingStorePurchase is not null) throw new ManagedServiceException("store_purchase_pending");
        if (PendingPurchase is not null || account.PendingCheckout) throw new ManagedServiceException("checkout_already_open");
        if (!account.CanBuy(refill, true)) throw new ManagedServiceException("purchases_unavailable");
        // A new request id per attempt; the 32 hex characters of the "N" format pass SafeId.
        var requestId = Guid.NewGuid().ToString("N");
        var offer = refill ? "refill" : "pro";
        // Records a local pending attempt before the request, so RecordStoreNotPurchasedAsync can
        // match this request id even if the start request then fails, except on 401, which clears
        // LastAccount.
        LastAccount = account with { PendingStorePurchase = new ManagedStorePurchaseAttempt(requestId, offer, "pending", DateTimeOffset.UtcNow, false) };
        var attempt = await SendAsync<ManagedStorePurchaseAttempt>(HttpMethod.Post, "/api/store/purchase/start", new { requestId, offer }, true, token);
        // The reply must be a valid pending attempt that echoes the same request id and offer.
        if (!ValidStoreAttempt(attempt) || attempt.RequestId != requestId || attempt.Offer != offer) throw Invalid();
        if (!attempt.CanOpenPurchase) throw new ManagedServiceException("store_purchase_pending");
        // The cached copy is marked not openable while the returned copy keeps CanOpenPurchase
        // true, so the purchase is opened from the returned value only.
        LastAccount = account with { PendingStorePurchase = attempt with { CanOpenPurchase = false } };
        return attempt;
    }
    public async Task<ManagedAccount> RestoreStoreAsync(string collectionsId, CancellationToken token = default)
    {
        // The reply body is ignored; the account is reloaded to show the outcome.
        await SendAsync<JsonElement>(HttpMethod.Post, "/api/store/restore", new { collectionsId }, true, token);
        return await GetAccountAsync(token);
    }
    public async Task<ManagedAccount> RecordStoreNotPurchasedAsync(string requestId, CancellationToken token = default)
    {
        // Accepts only the request id of the store attempt cached in LastAccount.
        if (!SafeId(requestId) || LastAccount?.PendingStorePurchase?.RequestId != requestId) throw new ManagedServiceException("store_purchase_pending");
        await SendAsync<JsonElement>(HttpMethod.Post, "/api/store/purchase/not-purchased", new { requestId }, true, token);
        return await GetAccountAsync(token);
    }
    public async Task<ManagedDecisionClient> StartSearchAsync(SmartSyncAlignmentMode mode, CancellationToken token = default)
    {
        // Rejects numeric values that are not members of the enum.
        if (!Enum.IsDefined(mode)) throw new ArgumentException("Choose a supported matching method.");
        // A new idempotency key on each call, so calling again starts a separate job; every
        // defined mode other than Rough is sent as careful.
        var job = await SendAsync<ManagedSearchJob>(HttpMethod.Post, "/api/search-jobs", new
        {
            idempotencyKey = Guid.NewGuid().ToString("N"),
            mode = mode == SmartSyncAlignmentMode.Rough ? "rough" : "careful",
            privacyApproved = true
        }, true, token);
        // The job id must pass SafeId, MaxComparisons must be 1 to 120, and PromptVersion 1 to 128
        // characters starting with "managed-v1:".
        if (!SafeId(job.Id) || job.MaxComparisons is < 1 or > 120 || job.PromptVersion is not { Length: > 0 and <= 128 } || !job.PromptVersion.StartsWith("managed-v1:", StringComparison.Ordinal))
            throw Invalid();
        return new ManagedDecisionClient(this, job, mode);
    }
    /// <summary>
    /// Lets other types in this assembly send bearer-authenticated requests under the same limits
    /// and error handling.
    /// </summary>
    internal Task<T> AuthenticatedAsync<T>(HttpMethod method, string path, object? body, CancellationToken token)
        => SendAsync<T>(method, path, body, true, token);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body, bool authenticated, CancellationToken token)
    {
        var callerToken = token;
        // The caller's token is kept separately so the catch at the end can tell a budget timeout
        // from the caller's own cancellation.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(token);
        var budget = timeout ?? TimeSpan.FromSeconds(100);
        // The budget must be above zero and at most five minutes, checked on every request.
        if (budget <= TimeSpan.Zero || budget > TimeSpan.FromMinutes(5)) throw new ArgumentOutOfRangeException("requestTimeout");
        bounded.CancelAfter(budget);
        token = bounded.Token;
        try
        {
            var origin = Configuration.Api ?? throw new ManagedServiceException("purchases_unavailable");
            // Paths must stay under /api/ with no query or fragment, so the request URI is always
            // the origin plus a plain path.
            if (!path.StartsWith("/api/", StringComparison.Ordinal) || path.Contains('?') || path.Contains('#')) throw Invalid();
            // Fetched inside the budget, so a token refresh counts against this request's time.
            var access = authenticated ? await AccessTokenAsync(token) : null;
            using var request = new HttpRequestMessage(method, new Uri(origin, path));
            if (access is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", access);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body, Json), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            // ResponseHeadersRead lets the size checks below run before the whole body is
            // buffered.
            try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false); }
            catch (HttpRequestException) { throw new ManagedServiceException("service_unavailable"); }
            using (response)
            {
                // 3xx responses count as invalid replies and are not read.
                if (response.StatusCode is >= HttpStatusCode.Ambiguous and < HttpStatusCode.BadRequest) throw Invalid();
                // 1,048,576-byte cap: a larger declared length fails at once, and otherwise the
                // body is counted while copying, e.g. 1,045,000 bytes read plus an 8,192-byte
                // chunk fails.
                if (response.Content.Headers.ContentLength > 1_048_576) throw Invalid();
                await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                using var output = new MemoryStream();
                var buffer = new byte[8192];
                int count;
                while ((count = await input.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    if (output.Length + count > 1_048_576) throw Invalid();
                    output.Write(buffer, 0, count);
                }
                try
                {
                    // Error bodies must be JSON too; a non-JSON body of any status becomes
                    // invalid_service_response through the JsonException catch.
                    using var doc = JsonDocument.Parse(output.ToArray());
                    if (!response.IsSuccessStatusCode)
                    {
                        // A 401 drops the stored session and all cached account and purchase
                        // state, so the next authenticated call raises sign_in_required.
                        if (response.StatusCode == HttpStatusCode.Unauthorized) { LastAccount = null; PendingPurchase = null; PendingPurchaseStatus = null; PendingPurchaseUrl = null; await store.ClearAsync(token).ConfigureAwait(false); }
                        // The service's "error" string becomes the code; without one the code is
                        // service_unavailable, with the HTTP status attached either way.
                        throw new ManagedServiceException(doc.RootElement.TryGetProperty("error", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString()! : "service_unavailable", response.StatusCode);
                    }
                    // Reparses the raw root as T; a JSON null body yields null and is rejected.
                    return JsonSerializer.Deserialize<T>(doc.RootElement.GetRawText(), Json) ?? throw Invalid();
                }
                catch (JsonException) { throw Invalid(); }
            }
        }
        catch (OperationCanceledException) when (!callerToken.IsCancellationRequested)
        {
            // Cancellation from the budget rather than the caller becomes request_timed_out; the
            // caller's own cancellation propagates unchanged.
            throw new ManagedServiceException("request_timed_out");
        }
    }

    private async Task<string> AccessTokenAsync(CancellationToken token)
    {
        // Held across the refresh, so concurrent callers wait and then see the refreshed session
        // instead of each refreshing.
        await sessionOperation.WaitAsync(token);
        try
        {
            var session = await store.LoadAsync(token) ?? throw new ManagedServiceException("sign_in_required");
            if (!SafeSecret(session.AccessToken) || !SafeSecret(session.RefreshToken)) throw new ManagedServiceException("sign_in_required");
            // Refreshes when under a minute is left: e.g. 45 seconds remaining triggers a refresh,
            // 90 seconds does not.
            if (session.ExpiresAt <= DateTimeOffset.UtcNow.AddMinutes(1))
            {
                // An unauthenticated request, so it does not come back into this method and wait
                // on the semaphore already held.
                using var result = await SendAsync<JsonDocument>(HttpMethod.Post, "/api/device/refresh", new { refreshToken = session.RefreshToken }, false, token);
                session = ReadSession(result.RootElement);
                await store.SaveAsync(session, token);
            }
            return session.AccessToken;
        }
        finally { sessionOperation.Release(); }
    }

    private static ManagedSession ReadSession(JsonElement root)
    {
        // Missing or null tokens become empty strings, which SafeSecret rejects for being shorter
        // than 16 characters.
        var access = root.TryGetProperty("accessToken", out var newAccess) ? newAccess.GetString() ?? "" : "";
        var refresh = root.TryGetProperty("refreshToken", out var newRefresh) ? newRefresh.GetString() ?? "" : "";
        // expiresIn must be an integer from 60 to 86400 seconds; the expiry is computed from the
        // local clock at receipt.
        if (!SafeSecret(access) || !SafeSecret(refresh) || !root.TryGetProperty("expiresIn", out var expires) || !expires.TryGetInt32(out var seconds) || seconds is < 60 or > 86400) throw Invalid();
        return new ManagedSession(access, refresh, DateTimeOffset.UtcNow.AddSeconds(seconds));
    }
    /// <summary>
    /// 16 to 128 characters, each an ASCII letter, digit, hyphen or underscore.
    /// </summary>
    internal static bool SafeId(string value) => value.Length is >= 16 and <= 128 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_');
    /// <summary>
    /// Pending attempts only, with an id passing SafeId, offer "pro" or "refill" and a start time
    /// after the Unix epoch.
    /// </summary>
    private static bool ValidStoreAttempt(ManagedStorePurchaseAttempt value)
        => value.RequestId is not null && SafeId(value.RequestId) && value.Offer is "pro" or "refill" && value.State == "pending" && value.StartedAt > DateTimeOffset.UnixEpoch;
    /// <summary>
    /// 16 to 8192 printable ASCII characters, which excludes spaces and control characters.
    /// </summary>
    private static bool SafeSecret(string value) => value.Length is >= 16 and <= 8192 && value.All(c => c is >= '!' and <= '~');
    /// <summary>
    /// URL-safe Base64 without padding: 32 bytes give 44 characters ending in one '=', trimmed to
    /// 43.
    /// </summary>
    private static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static Uri CheckoutUri(string? value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != "https" || uri.Host != "checkout.stripe.com" || !uri.IsDefaultPort || uri.UserInfo.Length != 0) throw Invalid();
        return uri;
    }
    /// <summary>
    /// Used by the web checkout paths; the store purchase path calls CanBuy with true instead.
    /// </summary>
    private static void RequireOffer(ManagedAccount account, bool refill)
    { if (!account.CanBuy(refill, false)) throw new ManagedServiceException("purchases_unavailable"); }
    /// <summary>
    /// One shared code for any malformed, oversized or unexpected reply.
    /// </summary>
    private static ManagedServiceException Invalid() => new("invalid_service_response");
}
