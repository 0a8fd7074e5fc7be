using System.IO;
using System.Net.Http;
using System.Text.Json;
using RenameAndReorder.Core;

namespace RenameAndReorder;

/// <summary>The app's one account client. The service's address comes from account-service.json beside the app;
/// a missing or invalid setting leaves the account not connected.</summary>
public static class ManagedProAccount
{
    public static ManagedProClient Client { get; } =
        new(ReadConfiguration(), new HttpClient(), new ManagedAccountStore(App.DataDirectory));

    private static ManagedProConfiguration ReadConfiguration()
    {
        try
        {
            var configuration = JsonSerializer.Deserialize<ManagedProConfiguration>(
                File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "account-service.json")));
            // A configuration is used only when it says it is configured and has a Website. A null
            // result from Deserialize also falls through.
            if (configuration is { IsConfigured: true, Website: not null }) return configuration;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException) { }
        // Read, permission and parse failures end here too, so startup gets an unconfigured client
        // rather than an exception.
        return new ManagedProConfiguration(false, "", "");
    }
}
