// Stands in for the maker's account service (sign-in by device code, account, web checkout, Microsoft Store
// verification, AI photo comparison), which cannot be had here. A test hands it to ManagedProClient as
// `new HttpClient(service)`; it answers in-process, never over the network. One account, unpaid (no Pro, no searches)
// until a test's own call sets it. Each comparison's judgment is computed from the previews it is sent.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenameAndReorder.Core;

namespace RenameAndReorder.Stubs;

public sealed class AccountServiceStandIn : HttpMessageHandler
{
    public const string Origin = "https://account.example.com/";
    public static ManagedProConfiguration Configuration { get; } = new(true, Origin, Origin);
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    readonly object gate = new();
    readonly string accountId = "acct_" + Guid.NewGuid().ToString("N");
    readonly Dictionary<string, Device> devices = new();
    readonly Dictionary<string, string> sessions = new(); // refresh token → access token
    readonly Dictionary<string, Job> jobs = new();
    readonly HashSet<string> paidCheckouts = new();
    bool pro;
    int available, reserved;
    Checkout? openCheckout;
    ManagedStorePurchaseAttempt? storePurchase;
    string? storePaid; // the Store attempt that the Microsoft Store holds as bought

    /// <summary>How many comparisons a search job allows (the client accepts 1 to 120).</summary>
    public int ComparisonsPerSearch { get; set; } = 120;

    /// <summary>Sets the account as a test needs it.</summary>
    public void SetAccount(bool pro, int searches) { lock (gate) { this.pro = pro; available = searches; } }

    /// <summary>The user approves the sign-in with this code in the browser.</summary>
    public void ApproveDevice(string userCode) { lock (gate) devices.Values.Single(d => d.UserCode == userCode).Approved = true; }

    /// <summary>A session for the account, as the device sign-in would give; a test saves it in its store.</summary>
    public ManagedSession SignIn() { lock (gate) { var (access, refresh) = Issue(); return new(access, refresh, DateTimeOffset.UtcNow.AddHours(1)); } }

    /// <summary>The open web checkout is paid: Pro with its 10 searches, or 10 more searches.</summary>
    public void PayCheckout()
    {
        lock (gate)
        {
            var checkout = openCheckout ?? throw new InvalidOperationException("No checkout is open.");
            if (!checkout.Refill) pro = true;
            available += 10;
            paidCheckouts.Add(checkout.RequestId);
            openCheckout = null;
        }
    }

    /// <summary>The Microsoft Store holds the pending Store purchase as bought: the next restore verifies it.</summary>
    public void PayStorePurchase() { lock (gate) storePaid = (storePurchase ?? throw new InvalidOperationException("No Store purchase is pending.")).RequestId; }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var text = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        using var body = JsonDocument.Parse(text.Length == 0 ? "{}" : text);
        var input = body.RootElement;
        var path = request.RequestUri!.AbsolutePath;
        lock (gate)
        {
            if (request.RequestUri.GetLeftPart(UriPartial.Authority) + "/" != Origin) return Error(HttpStatusCode.NotFound, "not_found");
            if (request.Method == HttpMethod.Post && path.StartsWith("/api/device/", StringComparison.Ordinal)) return DeviceEndpoint(path, input);
            if (request.Headers.Authorization is not { Scheme: "Bearer", Parameter: { } token } || !sessions.ContainsValue(token))
                return Error(HttpStatusCode.Unauthorized, "sign_in_required");
            if (request.Method == HttpMethod.Get && path == "/api/account") return Reply(Account());
            if (request.Method != HttpMethod.Post) return Error(HttpStatusCode.NotFound, "not_found");
            return path switch
            {
                "/api/checkout" => StartCheckout(String(input, "offer"), String(input, "requestId")),
                "/api/store/associate" => Reply(new ManagedStoreAssociation(Secret(), accountId)),
                "/api/store/purchase/start" => StartStorePurchase(String(input, "offer"), String(input, "requestId")),
                "/api/store/purchase/not-purchased" => StoreNotPurchased(String(input, "requestId")),
                "/api/store/restore" => String(input, "collectionsId") is { Length: > 0 } ? RestoreStore() : Error(HttpStatusCode.BadRequest, "invalid_request"),
                "/api/search-jobs" => StartJob(String(input, "idempotencyKey"), String(input, "mode"), input.TryGetProperty("privacyApproved", out var approved) && approved.ValueKind == JsonValueKind.True),
                _ when path.StartsWith("/api/search-jobs/", StringComparison.Ordinal) => JobEndpoint(path["/api/search-jobs/".Length..].Split('/'), input),
                _ => Error(HttpStatusCode.NotFound, "not_found")
            };
        }
    }

    HttpResponseMessage DeviceEndpoint(string path, JsonElement input)
    {
        switch (path)
        {
            case "/api/device/start":
                if (String(input, "challenge") is not { Length: 43 } challenge) return Error(HttpStatusCode.BadRequest, "invalid_request");
                var device = new Device(Secret(), Convert.ToHexString(RandomNumberGenerator.GetBytes(4)), challenge, DateTimeOffset.UtcNow.AddMinutes(10));
                devices[device.DeviceCode] = device;
                return Reply(new ManagedDeviceStart(device.DeviceCode, device.UserCode, Origin + "account?code=" + device.UserCode, 600, 1));
            case "/api/device/poll":
                if (String(input, "deviceCode") is not { } code || !devices.TryGetValue(code, out var polled) || polled.ExpiresAt < DateTimeOffset.UtcNow)
                    return Error(HttpStatusCode.BadRequest, "device_expired");
                if (String(input, "verifier") is not { } verifier || Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier))) != polled.Challenge)
                    return Error(HttpStatusCode.BadRequest, "invalid_verifier");
                if (!polled.Approved) return Reply(new { status = "pending" });
                devices.Remove(code);
                return Tokens();
            case "/api/device/refresh":
                if (String(input, "refreshToken") is not { } refresh || !sessions.Remove(refresh)) return Error(HttpStatusCode.Unauthorized, "invalid_refresh_token");
                return Tokens();
            case "/api/device/revoke":
                if (String(input, "refreshToken") is { } revoked) sessions.Remove(revoked);
                return Reply(new { });
            default:
                return Error(HttpStatusCode.NotFound, "not_found");
        }
    }

    HttpResponseMessage Tokens()
    {
        var (access, refresh) = Issue();
        return Reply(new { accessToken = access, refreshToken = refresh, expiresIn = 3600 });
    }

    (string Access, string Refresh) Issue()
    {
        var (access, refresh) = (Secret(), Secret());
        sessions[refresh] = access;
        return (access, refresh);
    }

    ManagedAccount Account() => new(pro, available, reserved, false, "photographer@example.com",
        new ManagedCapabilities(true, true, true, true, true), null, false, accountId, openCheckout is not null, storePurchase);

    HttpResponseMessage StartCheckout(string? offer, string? requestId)
    {
        if (offer is not ("pro" or "refill") || requestId is not { Length: >= 16 and <= 128 }) return Error(HttpStatusCode.BadRequest, "invalid_request");
        if (pro != (offer == "refill") || storePurchase is not null) return Error(HttpStatusCode.Conflict, "purchases_unavailable");
        if (paidCheckouts.Contains(requestId)) return Error(HttpStatusCode.Conflict, "order_needs_reconciliation");
        if (openCheckout is not null && openCheckout.RequestId != requestId) return Error(HttpStatusCode.Conflict, "checkout_already_open");
        openCheckout = new Checkout(requestId, offer == "refill");
        return Reply(new { url = "https://checkout.stripe.com/c/pay/cs_test_" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(requestId)))[..32] });
    }

    HttpResponseMessage StartStorePurchase(string? offer, string? requestId)
    {
        if (offer is not ("pro" or "refill") || requestId is not { Length: >= 16 and <= 128 }) return Error(HttpStatusCode.BadRequest, "invalid_request");
        if (storePurchase is not null) return Error(HttpStatusCode.Conflict, "store_purchase_pending");
        if (openCheckout is not null) return Error(HttpStatusCode.Conflict, "checkout_already_open");
        if (pro != (offer == "refill")) return Error(HttpStatusCode.Conflict, "purchases_unavailable");
        storePurchase = new ManagedStorePurchaseAttempt(requestId, offer, "pending", DateTimeOffset.UtcNow);
        return Reply(storePurchase with { CanOpenPurchase = true });
    }

    HttpResponseMessage StoreNotPurchased(string? requestId)
    {
        if (storePurchase is null || storePurchase.RequestId != requestId) return Error(HttpStatusCode.Conflict, "store_purchase_pending");
        storePurchase = null;
        return Reply(new { });
    }

    // A pending attempt that the Microsoft Store holds as bought is settled: Pro with its 10 searches, or 10 more searches.
    HttpResponseMessage RestoreStore()
    {
        if (storePurchase is not null && storePurchase.RequestId == storePaid)
        {
            if (storePurchase.Offer == "pro") pro = true;
            available += 10;
            storePurchase = null;
        }
        return Reply(new { });
    }

    HttpResponseMessage StartJob(string? key, string? mode, bool privacyApproved)
    {
        if (key is not { Length: >= 16 and <= 128 } || mode is not ("rough" or "careful") || !privacyApproved) return Error(HttpStatusCode.BadRequest, "invalid_request");
        if (jobs.Values.FirstOrDefault(j => j.Key == key) is { } earlier) return Reply(earlier.Describe());
        if (!pro) return Error(HttpStatusCode.Forbidden, "pro_required");
        if (available < 1) return Error(HttpStatusCode.PaymentRequired, "no_searches_remaining");
        available--;
        reserved++;
        var job = new Job("job_" + Guid.NewGuid().ToString("N"), key, mode, ComparisonsPerSearch, DateTimeOffset.UtcNow.AddHours(1));
        jobs[job.Id] = job;
        return Reply(job.Describe());
    }

    HttpResponseMessage JobEndpoint(string[] parts, JsonElement input)
    {
        if (parts.Length != 2 || !jobs.TryGetValue(parts[0], out var job)) return Error(HttpStatusCode.NotFound, "not_found");
        if (parts[1] is "finish" or "cancel")
        {
            if (job.State == "open") { job.State = parts[1] == "finish" ? "finished" : "cancelled"; reserved--; }
            return Reply(job.Describe());
        }
        if (parts[1] != "compare") return Error(HttpStatusCode.NotFound, "not_found");
        if (String(input, "requestId") is not { } requestId || String(input, "candidateId") is not { } candidateId) return Error(HttpStatusCode.BadRequest, "invalid_request");
        if (job.Answers.TryGetValue(requestId, out var answered)) return Reply(answered);
        if (job.State != "open") return Error(HttpStatusCode.Conflict, "search_finished");
        if (job.Used >= job.MaxComparisons) return Error(HttpStatusCode.Conflict, "search_budget_reached");
        if (Frames(input, "first", "firstTargetIndex") is not var (first, firstTarget) || Frames(input, "second", "secondTargetIndex") is not var (second, secondTarget))
            return Error(HttpStatusCode.BadRequest, "invalid_previews");
        // The targets' likeness says whether this is the same moment; the likeness of any two frames whether it is the same event.
        var moment = Likeness(first[firstTarget], second[secondTarget]);
        var sameEvent = first.SelectMany(a => second.Select(b => Likeness(a, b))).Max();
        var judgment = new SmartSyncJudgment(candidateId, sameEvent, moment, Math.Round(1 - moment, 4), job.Mode == "rough" ? 120 : 30,
            $"The two target previews are {moment:P1} alike.");
        var inputTokens = 85 * (first.Length + second.Length) + first.Concat(second).Sum(f => f.Length) / 1000;
        var result = new OpenRouterDecisionResult(judgment, new OpenRouterDecisionUsage(inputTokens, 60, (inputTokens * 0.1m + 60 * 0.4m) / 1_000_000m, false));
        job.Used++;
        job.Answers[requestId] = result;
        return Reply(result);
    }

    static (byte[][] Frames, int Target)? Frames(JsonElement input, string name, string targetName)
    {
        if (!input.TryGetProperty(name, out var list) || list.ValueKind != JsonValueKind.Array || list.GetArrayLength() is < 1 or > 3 ||
            !input.TryGetProperty(targetName, out var index) || !index.TryGetInt32(out var target) || target < 0 || target >= list.GetArrayLength()) return null;
        var frames = new List<byte[]>();
        foreach (var item in list.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String || !item.TryGetBytesFromBase64(out var bytes) || bytes.Length > 2 * 1024 * 1024 || !ExifToolClient.IsJpeg(bytes)) return null;
            frames.Add(bytes);
        }
        return (frames.ToArray(), target);
    }

    /// <summary>How alike two previews are, from 0 to 1: one less the mean difference of their bytes (a missing byte differs fully).</summary>
    static double Likeness(byte[] a, byte[] b)
    {
        long difference = 255L * Math.Abs(a.Length - b.Length);
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++) difference += Math.Abs(a[i] - b[i]);
        return Math.Round(1 - difference / (255.0 * Math.Max(a.Length, b.Length)), 4);
    }

    static string? String(JsonElement input, string name) => input.ValueKind == JsonValueKind.Object && input.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    static string Secret() => Base64Url(RandomNumberGenerator.GetBytes(32));
    static string Base64Url(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    static HttpResponseMessage Error(HttpStatusCode status, string code) => Reply(new { error = code }, status);
    static HttpResponseMessage Reply(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value, value.GetType(), Json), Encoding.UTF8, "application/json") };

    sealed record Checkout(string RequestId, bool Refill);

    sealed record Device(string DeviceCode, string UserCode, string Challenge, DateTimeOffset ExpiresAt)
    {
        public bool Approved { get; set; }
    }

    sealed class Job(string id, string key, string mode, int maxComparisons, DateTimeOffset expiresAt)
    {
        public string Id => id;
        public string Key => key;
        public string Mode => mode;
        public int MaxComparisons => maxComparisons;
        public string State { get; set; } = "open";
        public int Used { get; set; }
        public Dictionary<string, OpenRouterDecisionResult> Answers { get; } = new();
        public ManagedSearchJob Describe() => new(id, State, expiresAt, maxComparisons, Used, true, "managed-v1:" + mode);
    }
}
