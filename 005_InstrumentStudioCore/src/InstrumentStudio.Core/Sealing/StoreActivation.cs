using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// Activation of a store purchase 🍎🛒: the user gives their store account email and
/// app password and names the package, and the store's endpoint answers with the
/// sealed licence of that purchase for this machine, which is checked and put into
/// the licence store where SealedOpen.Decrypt finds it.
/// </summary>
public static class StoreActivation
{
    public const string DefaultEndpoint =
        "https://store.example/wp-json/veltevik-store/v1/activate";

    /// <summary>
    /// Activate: the verified licence file is put into the licence store 🛰️💾, where
    /// SealedOpen finds it. Returns the saved file's path. Errors the store reports
    /// come through as the exception with the store's own words ✏️.
    /// </summary>
    public static async Task<string> ActivateAsync(string sisxPath,
        string account, string appPassword,
        string? endpoint = null, HttpMessageHandler? handler = null,
        string? machine = null, byte[]? publicKey = null, string? licensesFolder = null)
    {
        if (string.IsNullOrWhiteSpace(account) || string.IsNullOrWhiteSpace(appPassword))
            throw new ArgumentException("Account email and app password are both needed.");
        var pkg = SealedPackage.Read(sisxPath);
        machine = MachineId.Normalize(machine ?? MachineId.Current());
        using var http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(30);
        using var req = new HttpRequestMessage(HttpMethod.Post, endpoint ?? DefaultEndpoint);
        req.Content = new StringContent(
            JsonSerializer.Serialize(new { packageId = pkg.Header.packageId, machine }),
            Encoding.UTF8, "application/json");
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes(account.Trim() + ":" + appPassword.Trim())));
        HttpResponseMessage res;
        try { res = await http.SendAsync(req); }
        catch (HttpRequestException e)
        { throw new IOException("Could not reach the store: " + e.Message); }
        catch (TaskCanceledException)
        { throw new IOException("The store did not answer within 30 seconds."); }
        var body = await res.Content.ReadAsStringAsync();
        if (res.StatusCode != System.Net.HttpStatusCode.OK)
            throw new InvalidDataException(ErrorText(res.StatusCode, body));
        SealedLicense.FileData rec;
        try { rec = JsonSerializer.Deserialize<SealedLicense.FileData>(body) ?? throw new JsonException(); }
        catch (JsonException) { throw new InvalidDataException("The store sent something that is not a purchase file."); }
        if (!SealedLicense.Verify(rec, publicKey ?? SigningPublicKey.Bytes))
            throw new InvalidDataException("The store's file did not pass the signature check. It was not saved.");
        if (rec.record.packageId != pkg.Header.packageId
            || rec.record.instrument != pkg.Header.instrument)
            throw new InvalidDataException("The store sent a file for a different package. It was not saved.");
        return LicenseStore.SaveActivated(body, rec, machine,
            publicKey ?? SigningPublicKey.Bytes, licensesFolder);
    }

    private static string ErrorText(System.Net.HttpStatusCode status, string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("message", out var m)
                && m.ValueKind == JsonValueKind.String)
                return "Store said (" + (int)status + "): " + m.GetString();
        }
        catch (JsonException) { /* not JSON: fall back to the status line */ }
        return "Store answered " + (int)status + " " + status + ".";
    }
}
