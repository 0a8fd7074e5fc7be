/*
 * Carries a short machine code and an optional HTTP status for failures of the managed account
 * service, with a user-facing message chosen from the code. The code is kept verbatim in Code,
 * while the message comes from a fixed table in which several codes share one text and any
 * unlisted code gets a generic retry message.
 */
using System.Net;

namespace RenameAndReorder.Core;

public sealed class ManagedServiceException : Exception
{
    /// <summary>
    /// Kept as given, so callers can branch on it even when the message is the generic one.
    /// </summary>
    public string Code { get; }
    /// <summary>
    /// Null unless a status was passed, as the client does for HTTP error replies.
    /// </summary>
    public HttpStatusCode? StatusCode { get; }

    public ManagedServiceException(string code, HttpStatusCode? statusCode = null) : base(MessageFor(code))
    {
        Code = code;
        StatusCode = statusCode;
    }

    /// <summary>
    /// Codes with no arm here, such as invalid_service_response, service_unavailable or
    /// checkout_recovery_unavailable, fall to the last arm's generic message.
    /// </summary>
    private static string MessageFor(string code) => code switch
    {
        "sign_in_required" or "device_expired" or "invalid_refresh_token" => "Please sign in again to check your account.",
        "pro_required" => "Pro is needed for AI camera matching. Manual adjustments are free.",
        "no_searches_remaining" or "insufficient_searches" or "searches_exhausted" => "You have no AI searches left. Add 10 searches for US $5, or adjust the times yourself for free.",
        "search_budget_reached" => "This search reached its limit. The matching moments already found are ready to review.",
        "ai_request_outcome_unknown" or "ai_request_in_progress" => "One comparison is still being checked. Review the results already found before starting another search.",
        "purchase_needs_review" => "This purchase needs a review. Your free photo tools remain available.",
        "restore_store_purchase" => "Open the Microsoft Store edition and choose Pro account → Restore Store purchases to check your purchase. Your free photo tools remain available.",
        "store_purchase_pending" => "A Microsoft Store purchase is still being checked. Restore Store purchases before buying again. No new purchase will open while this is unresolved.",
        "order_needs_reconciliation" or "pro_checkout_already_open" =>
            "A previous purchase is still being checked. Refresh your account before trying again.",
        "checkout_already_open" => "A purchase is already open. Finish it in your browser, then refresh your account before buying again.",
        "request_timed_out" => "The connection took too long. Refresh your account before starting another purchase or search.",
        "device_denied" => "Sign-in was not approved. No account was connected.",
        "purchases_unavailable" or "managed_ai_unavailable" or "store_verification_unavailable" => "This service is still being set up. Your free photo tools remain available.",
        _ => "The account service could not finish. Please try again later. Your original photos are unchanged."
    };
}
