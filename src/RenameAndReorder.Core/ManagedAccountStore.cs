/*
 * Stores one signed-in session and one checkout attempt per account as JSON files in an "account"
 * folder under the data directory. Reads give null when a file is absent or is not valid JSON.
 * Every write replaces its file through a temporary copy. Checkout entries are checked against the
 * account and request asked for, so a stale or mismatched file is neither returned nor deleted.
 */
using System.Text.Json;

namespace RenameAndReorder.Core;

/// <summary>Keeps the signed-in session and each account's saved web checkout attempt in files under the data folder.</summary>
public sealed class ManagedAccountStore : IManagedSessionStore, IManagedCheckoutStore
{
    private readonly string directory;

    public ManagedAccountStore(string dataDirectory) => directory = Path.Combine(dataDirectory, "account");

    private string SessionPath => Path.Combine(directory, "session.json");
    private string CheckoutPath(string accountId) => Path.Combine(directory, "checkout-" + accountId + ".json");

    public Task<ManagedSession?> LoadAsync(CancellationToken token = default) => ReadAsync<ManagedSession>(SessionPath, token);

    public Task SaveAsync(ManagedSession session, CancellationToken token = default) => WriteAsync(SessionPath, session, token);

    public Task ClearAsync(CancellationToken token = default)
    {
        File.Delete(SessionPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// A file whose saved AccountId differs from the one asked for is treated as absent.
    /// </summary>
    public async Task<ManagedCheckoutAttempt?> LoadAsync(string accountId, CancellationToken token = default)
        => await ReadAsync<ManagedCheckoutAttempt>(CheckoutPath(accountId), token) is { } attempt && attempt.AccountId == accountId ? attempt : null;

    public Task SaveAsync(ManagedCheckoutAttempt attempt, CancellationToken token = default)
        => WriteAsync(CheckoutPath(attempt.AccountId), attempt, token);

    public async Task ClearAsync(string accountId, string requestId, CancellationToken token = default)
    {
        // Deletes only when the saved attempt has the same RequestId, so clearing an older request
        // leaves a newer attempt for that account in place.
        if ((await LoadAsync(accountId, token))?.RequestId == requestId) File.Delete(CheckoutPath(accountId));
    }

    private static async Task<T?> ReadAsync<T>(string path, CancellationToken token) where T : class
    {
        if (!File.Exists(path)) return null;
        // Malformed JSON reads as null, while I/O errors still propagate.
        try { return JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(path, token)); }
        catch (JsonException) { return null; }
    }

    private async Task WriteAsync<T>(string path, T value, CancellationToken token)
    {
        Directory.CreateDirectory(directory);
        // The value is fully written under a unique temporary name before it replaces the target,
        // so a write cut short leaves the earlier file. The finally block removes the temporary
        // file when the move did not happen.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(value), token);
            File.Move(temporary, path, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
