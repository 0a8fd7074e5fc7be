/*
 * Validates the account service and website addresses for the managed Pro feature and defines
 * small records for sessions, checkout attempts and capabilities. An invalid address throws
 * InvalidDataException when it is read, not when the record is built.
 */
using System.Text.Json.Serialization;

namespace RenameAndReorder.Core;

public sealed record ManagedProConfiguration(
    bool Enabled,
    string ApiOrigin,
    string WebsiteOrigin)
{
    /// <summary>
    /// A disabled record returns null without checking ApiOrigin. An enabled one with a bad origin
    /// throws.
    /// </summary>
    public Uri? Api => Enabled ? Origin(ApiOrigin) : null;
    public Uri Website => Origin(WebsiteOrigin);
    /// <summary>
    /// Reading Api here validates the address, so this property can throw when Enabled.
    /// </summary>
    public bool IsConfigured => Enabled && Api is not null;

    private static Uri Origin(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps || !uri.IsDefaultPort ||
            uri.HostNameType != UriHostNameType.Dns || uri.IsLoopback || !uri.Host.Contains('.') ||
            uri.UserInfo.Length > 0 || uri.AbsolutePath != "/" || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new InvalidDataException("The account service address is not configured correctly.");
        return uri;
    }

    public Uri AccountBrowserUri(string value)
    {
        // The authority check compares scheme, host and port. Because && binds tighter than ||,
        // the query must be empty or exactly "?code=" followed by 4 to 32 letters, digits, '_' or
        // '-'.
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? uri) ||
            uri.GetLeftPart(UriPartial.Authority) != Website.GetLeftPart(UriPartial.Authority) ||
            uri.AbsolutePath != "/account" || uri.UserInfo.Length > 0 || uri.Fragment.Length > 0 ||
            uri.Query.Length > 0 && !System.Text.RegularExpressions.Regex.IsMatch(uri.Query, "^\\?code=[A-Za-z0-9_-]{4,32}$"))
            throw new InvalidDataException("The account sign-in address could not be verified.");
        return uri;
    }
}

public sealed record ManagedSession(string AccessToken, string? RefreshToken, DateTimeOffset ExpiresAt);
public sealed record ManagedCheckoutAttempt(string AccountId, bool Refill, string RequestId, bool Opened = false);
/// <summary>
/// With JsonRequired, System.Text.Json deserialization fails if any of these five flags is absent.
/// </summary>
public sealed record ManagedCapabilities(
    [property: JsonRequired] bool CheckoutPro,
    [property: JsonRequired] bool CheckoutRefill,
    [property: JsonRequired] bool ManagedAi,
    [property: JsonRequired] bool StorePurchase,
    [property: JsonRequired] bool StoreRestore);
