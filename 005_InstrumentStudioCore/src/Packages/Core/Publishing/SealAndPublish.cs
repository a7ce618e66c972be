using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

using InstrumentStudio.Core.Sealing;

namespace InstrumentStudio.Core.Publishing;

/// <summary>
/// The publisher's software, in one place, so the dialog is thin and the logic
/// is testable.
///
/// There are two journeys and they must not be confused:
///
///   SEAL — the publisher's own ID, creating a sealed pack for their own customers.
///
///   ADD A PACK — the publisher unwraps THEIR OWN pack's content key from their
///          publisher licence and files it with the store, who can then re-wrap
///          it for whoever buys it.
///
/// So this class is publisher-only. A customer opens a .sisx in the App and
/// entitlement does the rest — they never register and never touch any of this.
/// </summary>
public static class SealAndPublish
{
    /// <summary>Production store.</summary>
    public const string ProductionServiceUrl = "https://store.example/license/v1/";

    /// <summary>Where the store is, unless a development build names another address.</summary>
    public static string DefaultServiceUrl => TrustRoot.DevServiceUrl ?? ProductionServiceUrl;

    /// <summary>Where a publisher licence lives when nothing else is said.</summary>
    public static string DefaultLicensePath =>
        Path.Combine(SealedLicense.LicensesFolder, "publisher-key.sislic");

    /// <summary>
    /// Opens a publisher licence on this machine, and returns who the publisher
    /// is — including the API token, which is in the licence rather than being
    /// typed.
    /// </summary>
    public static PublisherIdentity LoadPublisher(string licensePath,
        string? machine = null, byte[]? rootPublicKey = null)
    {
        SealedLicense.FileData file = SealedLicense.Load(licensePath);
        byte[] key = SealedLicense.UnwrapPublisherKey(file,
            machine ?? MachineId.Current(), rootPublicKey ?? TrustRoot.Bytes);
        return new PublisherIdentity(
            file.record.publisherId, file.record.account, key,
            SealedLicense.OpenApiToken(file, key));
    }

    /// <summary>
    /// The key to seal or register one of the publisher's packs with.
    ///
    /// Refuses a pack id that is not the publisher's.
    /// </summary>
    public static byte[] ContentKey(PublisherIdentity p, string packageId)
    {
        if (!PublisherKeys.Owns(p.PublisherId, packageId))
            throw new ArgumentException("This pack id is not yours: " + packageId);
        return PublisherKeys.ContentKey(p.Key, packageId);
    }

    /// <summary>
    /// Packs a folder into a .sisx, sealing its content under this publisher's
    /// key for the pack.
    /// </summary>
    public static string Seal(PublisherIdentity p,
        string folder, string dest, string packageId, string version)
        => SealedPackage.Seal(folder, dest, id => ContentKey(p, id),
            publisherId: p.PublisherId, fixedPackageId: packageId, version: version);

    /// <summary>Which pack is in a .sisx, for deciding UPDATE rather than ADD NEW.</summary>
    public static string PreviousPackageId(PublisherIdentity p, string sisx)
    {
        SealedPackage.HeaderData h = SealedPackage.Read(sisx).Header;
        if (h.publisherId != p.PublisherId
            || !PublisherKeys.Owns(p.PublisherId, h.packageId!))
            throw new InvalidDataException("That pack belongs to another publisher.");
        return h.packageId!;
    }

    /// <summary>
    /// The store's certificate, verified against the fixed root before it is
    /// returned.
    ///
    /// A store whose certificate does not verify fails here with a clear
    /// message rather than later in the registration.
    /// </summary>
    public static async Task<ServiceCertificate.FileData> FetchCertificateAsync(
        string baseUrl, HttpMessageHandler? handler = null, byte[]? rootPublicKey = null)
    {
        using HttpClient http = Http(baseUrl, handler);
        using HttpResponseMessage r = await Send(() => http.GetAsync("certificate"));
        if (!r.IsSuccessStatusCode) throw await Error(r);
        ServiceCertificate.FileData file = await r.Content.ReadFromJsonAsync<ServiceCertificate.FileData>()
            ?? throw new InvalidDataException("Empty certificate.");
        if (!ServiceCertificate.Verify(file, rootPublicKey ?? TrustRoot.Bytes, "pack", DateTimeOffset.UtcNow))
            throw new InvalidDataException(
                "The store's certificate is not valid. Don't register; contact CydeMex.");
        return file;
    }

    /// <summary>
    /// Files a pack's key with the store, using the publisher's API token.
    /// </summary>
    public static async Task RegisterAsync(PublisherIdentity p, string sisx,
        string apiToken, string? productId, string? baseUrl = null,
        HttpMessageHandler? handler = null, byte[]? rootPublicKey = null)
    {
        baseUrl ??= DefaultServiceUrl;
        SealedPackage.HeaderData header = SealedPackage.Read(sisx).Header;

        // Only a pack this publisher packaged.
        if (header.publisherId != p.PublisherId)
            throw new InvalidDataException(
                "This pack was not packaged and protected by " + p.PublisherId + ".");

        // The key travels wrapped. Fetch the certificate FIRST and verify it
        // against the fixed root, so the key is only ever wrapped for the store.
        ServiceCertificate.FileData cert =
            await FetchCertificateAsync(baseUrl, handler, rootPublicKey);

        byte[] storePublicKey = Convert.FromHexString(cert.record.encryptionPublicKey!);
        byte[] contentKey = ContentKey(p, header.packageId!);
        RegistrationBox.Box box = RegistrationBox.Seal(storePublicKey, header.packageId!, contentKey);

        using HttpClient http = Http(baseUrl, handler);
        using HttpRequestMessage req = new(HttpMethod.Post, "publisher/packs");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiToken.Trim());
        req.Content = JsonContent.Create(new
        {
            packageId = header.packageId,
            instrument = header.instrument,
            productId = string.IsNullOrWhiteSpace(productId) ? null : productId.Trim(),
            source = "gumroad",
            box,
        });

        using HttpResponseMessage r = await Send(() => http.SendAsync(req));
        if (!r.IsSuccessStatusCode) throw await Error(r);
    }

    private static HttpClient Http(string baseUrl, HttpMessageHandler? handler) => new(
        handler ?? new HttpClientHandler(), disposeHandler: handler is null)
    {
        BaseAddress = new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"),
        Timeout = TimeSpan.FromSeconds(30),
    };

    private static async Task<HttpResponseMessage> Send(Func<Task<HttpResponseMessage>> send)
    {
        try { return await send(); }
        catch (HttpRequestException e) { throw new ServiceUnreachableException(e.Message, e); }
        catch (TaskCanceledException e) { throw new ServiceUnreachableException("The store did not answer in time.", e); }
    }

    private static async Task<ServiceException> Error(HttpResponseMessage r)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(await r.Content.ReadAsStringAsync());
            string? code = doc.RootElement.TryGetProperty("error", out JsonElement e) ? e.GetString() : null;
            if (doc.RootElement.TryGetProperty("message", out JsonElement m))
                return new ServiceException(code, m.GetString() ?? r.ReasonPhrase ?? "");
        }
        catch (JsonException) { }
        return new ServiceException(null, "The store answered " + (int)r.StatusCode + ".");
    }
}

/// <summary>Could not reach the store at all.</summary>
public sealed class ServiceUnreachableException : IOException
{
    public ServiceUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The store answered, and said no.</summary>
public sealed class ServiceException : InvalidOperationException
{
    public ServiceException(string? code, string message) : base(message) => Code = code;

    /// <summary>The store's error code, if it sent one.</summary>
    public string? Code { get; }
}
