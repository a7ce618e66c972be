using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace InstrumentStudio.Core.Sealing;

/// <summary>
/// A .sislic: an Ed25519-signed file that unseals
/// one package slot on the seats it lists.
///
/// The signed record states who bought what. Each seat's copy of the slot
/// key is wrapped to that computer:
///
///   seat key = HKDF-SHA256( ikm  = machine fingerprint,
///                           salt = package id,          // "veltevik.publisher" for a publisher file
///                           info = "sislic.wrap.v1|" + license id )
///   wrapped  = AES-256-GCM_seat(content key, aad = license id, package id, instrument, seat id) || tag
///
/// The seat id in the record is derived from the fingerprint, so a file never
/// names the computers it opens.
///
/// A computer not on the list gets nothing opened: its wrap key is as wrong
/// as anyone else's, and GCM refuses its tag.
/// </summary>
public static class SealedLicense
{
    public const int MaxSeats = 2;
    public const int MaxPublisherSeats = 5;
    public const string PublisherKind = "publisher";
    public const string PublisherFileName = "publisher.sislic";
    private const string PublisherSalt = "veltevik.publisher";
    public const string PublisherKeyKind = "publisher-key";
    public const string PublisherKeyFileName = "publisher-key.sislic";
    private const string PublisherKeySaltPrefix = "veltevik.publisher.v2|";

    public static string LicensesFolder => Path.Combine(DataRoot, "licenses");

    /// <summary>Per-user app data root.</summary>
    public static string DataRoot => DataRootFor(CurrentPlatform(),
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetEnvironmentVariable("XDG_DATA_HOME"));

    public static UserFolders.Platform CurrentPlatform() =>
        OperatingSystem.IsWindows() ? UserFolders.Platform.Windows
        : OperatingSystem.IsMacOS() ? UserFolders.Platform.MacOS : UserFolders.Platform.Linux;

    // Pure, per-OS.
    public static string DataRootFor(UserFolders.Platform os, string home, string windowsAppData, string? xdgDataHome)
    {
        return os switch
        {
            UserFolders.Platform.Windows => Path.Combine(windowsAppData, "CydeMex"),
            UserFolders.Platform.MacOS =>
                Path.Combine(home, "Library", "Application Support", "CydeMex"),
            _ => Path.Combine(
                !string.IsNullOrWhiteSpace(xdgDataHome) && Path.IsPathRooted(xdgDataHome)
                    ? xdgDataHome
                    : Path.Combine(home, ".local", "share"),
                "CydeMex"),
        };
    }

    public sealed class Seat
    {
        public string id { get; set; } = "";
        public string nonce { get; set; } = "";
        public string wrappedKey { get; set; } = "";
    }

    public sealed class Record
    {
        public int v { get; set; } = 1;
        public string licenseId { get; set; } = "";
        public DateTimeOffset issuedUtc { get; set; }
        public string account { get; set; } = "";
        public string instrument { get; set; } = "";
        // The record names the package by id: two packages can share an
        // instrument name
        public string packageId { get; set; } = "";
        public List<Seat> seats { get; set; } = new();

        // null = the customer's own seat: up to two machines, package id +
        // instrument. "publisher" = the universal publisher seat: five
        // machines, unsealing the naming/compiled slots, not the sources.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? kind { get; set; }
        [JsonIgnore] public bool IsPublisher => kind == PublisherKind;

        // A publisher-key seat (0.95.0): the publisher master key itself, for
        // producing packages; five machines.
        [JsonIgnore] public bool IsPublisherKey => kind == PublisherKeyKind;
        // The publisher id this seat unlocks (0.97.0): a package's naming slot
        // opens under a key derived from its id, so every publisher gets a
        // separate key and a separate Publisher file.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? publisherId { get; set; }
        // The publisher's bearer token for their own registration service
        // (0.97.0), sealed under their publisher key: a Publisher file carries
        // everything the publisher needs, and a file without it behaves
        // exactly as before.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? apiToken { get; set; }

        // The owner's label for this .sislic (0.96.0): what it is for
        // ("Jane's laptop", "spare for the lab"). Signed with the rest of
        // the record.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? notice { get; set; }
    }

    public sealed class FileData
    {
        public Record record { get; set; } = new();
        public string signature { get; set; } = "";
        // The publisher certificate (0.97.0): present on a package license
        // whose record is signed by the key the certificate names. Not
        // covered by the record's signature.
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public ServiceCertificate.FileData? certificate { get; set; }
    }

    private static byte[] Payload(Record r) => JsonSerializer.SerializeToUtf8Bytes(r);

    // A seat's wrap salt (0.96.0): the package id for an ordinary seat; for
    // the publisher seat, which must NOT open every package's slots, a
    // constant separates it from the package id. A publisher-key seat's salt
    // names its publisher id (0.97.0), so one seat cannot open another
    // publisher's packs.
    private static byte[] WrapKey(string machine, string salt, string licenseId) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256,
            Convert.FromHexString(MachineId.Normalize(machine)), 32,
            Encoding.UTF8.GetBytes(salt),
            Encoding.UTF8.GetBytes("sislic.wrap.v1|" + licenseId));

    private static string Salt(Record r) => r.IsPublisher ? PublisherSalt
        : r.IsPublisherKey ? PublisherKeySaltPrefix + r.publisherId
        : r.packageId;

    /// <summary>
    /// The seat's AAD: the bound fields, including the seat id — a seat's
    /// wrap cannot be moved to another seat or another package.
    /// </summary>
    public static byte[] Aad(Record r, Seat s) =>
        Encoding.UTF8.GetBytes(
            $"{r.licenseId}|{r.packageId}|{r.instrument}|{s.id}{(r.IsPublisher ? "|publisher" : r.IsPublisherKey ? "|publisher-key|" + r.publisherId : "")}");

    /// <summary>
    /// Issue a .sislic unsealing the package's slot on these machines.
    /// Machines are raw fingerprints (MachineId.Current).
    /// </summary>
    public static FileData Issue(byte[] signingPrivateKey, string account, string instrument,
        string packageId, byte[] contentKey, IReadOnlyList<string> machines, string? notice = null)
        => Build(signingPrivateKey, new Record
        {
            account = account, instrument = instrument, packageId = packageId,
            notice = string.IsNullOrWhiteSpace(notice) ? null : notice,
        }, contentKey, machines, MaxSeats);

    /// <summary>
    /// Issue the publisher's universal seat: up to five machines, unsealing
    /// the naming/compiled slots (and nothing else — the sources stay
    /// behind). `publisherMaster` is the publisher master key.
    /// </summary>
    public static FileData IssuePublisher(byte[] signingPrivateKey, string account,
        byte[] publisherMaster, IReadOnlyList<string> machines)
        => Build(signingPrivateKey, new Record { account = account, kind = PublisherKind },
            publisherMaster, machines, MaxPublisherSeats);

    /// <summary>
    /// Issue a publisher master key seat: produces packages on five machines.
    /// `apiToken`, when given, is the publisher's bearer token for their own
    /// registration service (0.97.0), sealed under their key into the same file.
    /// </summary>
    public static FileData IssuePublisherKey(byte[] signingPrivateKey, string account,
        string publisherId, byte[] publisherKey, IReadOnlyList<string> machines,
        string? apiToken = null)
    {
        if (apiToken is not null && !apiToken.Trim().StartsWith("sispub_", StringComparison.Ordinal))
            throw new ArgumentException("A publisher API token starts with sispub_.");
        return Build(signingPrivateKey,
            new Record { account = account, kind = PublisherKeyKind,
                         publisherId = PublisherKeys.ValidateId(publisherId) },
            publisherKey, machines, MaxPublisherSeats, apiToken?.Trim());
    }

    private static byte[] TokenKey(byte[] publisherKey, Record r) =>
        HKDF.DeriveKey(HashAlgorithmName.SHA256, publisherKey, 32,
            Encoding.UTF8.GetBytes("veltevik.publisher.apitoken"),
            Encoding.UTF8.GetBytes(r.licenseId));

    private static byte[] TokenAad(Record r) =>
        Encoding.UTF8.GetBytes($"apitoken|{r.licenseId}|{r.publisherId}");

    /// <summary>
    /// The token a publisher-key file carries, or null when there is none.
    /// </summary>
    /// <exception cref="InvalidDataException">The token could not be opened with this key.</exception>
    public static string? OpenApiToken(FileData file, byte[] publisherKey)
    {
        var r = file.record;
        if (!r.IsPublisherKey || string.IsNullOrEmpty(r.apiToken)) return null;
        var sealedBlob = Convert.FromBase64String(r.apiToken);
        if (sealedBlob.Length < 28 + 1) throw new InvalidDataException("The Publisher file is damaged (API token).");
        var pt = new byte[sealedBlob.Length - 28];
        try
        {
            using var gcm = new AesGcm(TokenKey(publisherKey, r), 16);
            gcm.Decrypt(sealedBlob.AsSpan(0, 12), sealedBlob.AsSpan(12, pt.Length),
                sealedBlob.AsSpan(12 + pt.Length, 16), pt, TokenAad(r));
        }
        catch (CryptographicException)
        {
            throw new InvalidDataException("The Publisher file's API token could not be unlocked.");
        }
        return Encoding.UTF8.GetString(pt);
    }

    private static FileData Build(byte[] signingPrivateKey, Record rec, byte[] secretKey,
        IReadOnlyList<string> machines, int max, string? apiToken = null)
    {
        if (machines.Count is < 1 || machines.Count > max)
            throw new ArgumentException($"A license has 1 to {max} machines.");
        if (machines.Select(MachineId.Normalize).Distinct().Count() != machines.Count)
            throw new ArgumentException("The same machine is listed twice.");

        rec.licenseId = Guid.NewGuid().ToString("N");
        rec.issuedUtc = DateTimeOffset.UtcNow;

        foreach (var m in machines)
        {
            var seat = new Seat { id = MachineId.SeatId(m) };
            var nonce = RandomNumberGenerator.GetBytes(12);
            var wrapped = new byte[secretKey.Length];
            var tag = new byte[16];
            using var gcm = new AesGcm(WrapKey(m, Salt(rec), rec.licenseId), 16);
            gcm.Encrypt(nonce, secretKey, wrapped, tag, Aad(rec, seat));
            seat.nonce = Convert.ToBase64String(nonce);
            seat.wrappedKey = Convert.ToBase64String(wrapped.Concat(tag).ToArray());
            rec.seats.Add(seat);
        }

        // The bearer token is sealed under the publisher key and rides in the
        // signed record.
        if (apiToken is not null)
        {
            var nonce = RandomNumberGenerator.GetBytes(12);
            var plain = Encoding.UTF8.GetBytes(apiToken);
            var ct = new byte[plain.Length];
            var tag = new byte[16];
            using var gcm = new AesGcm(TokenKey(secretKey, rec), 16);
            gcm.Encrypt(nonce, plain, ct, tag, TokenAad(rec));
            rec.apiToken = Convert.ToBase64String(nonce.Concat(ct).Concat(tag).ToArray());
        }

        var sigKey = new Ed25519PrivateKeyParameters(signingPrivateKey, 0);
        var signer = new Ed25519Signer();
        signer.Init(true, sigKey);
        var payload = Payload(rec);
        signer.BlockUpdate(payload, 0, payload.Length);

        return new FileData { record = rec, signature = Convert.ToBase64String(signer.GenerateSignature()) };
    }

    /// <summary>
    /// True when the signature is valid under `publicKey`.
    /// </summary>
    /// <remarks>
    /// A plain package license (no kind) may instead carry a publisher
    /// certificate. Such a file is deemed signed iff
    ///   1. the certificate verifies under `publicKey` as a pack certificate,
    ///      at `now`, or at the record's own issuance time when the caller
    ///      gives no clock, AND
    ///   2. the record was issued inside the certificate's validity window, AND
    ///   3. the record's signature verifies under the public key the
    ///      certificate names.
    /// </remarks>
    public static bool Verify(FileData file, byte[] publicKey, DateTimeOffset? now = null)
    {
        if (VerifyWith(file, publicKey)) return true;

        var certFile = file.certificate;
        if (certFile is null || file.record.kind is not null) return false;
        var cert = certFile.record;
        if (!ServiceCertificate.Verify(certFile, publicKey, "pack", now ?? file.record.issuedUtc))
            return false;
        if (file.record.issuedUtc < cert.notBefore || file.record.issuedUtc > cert.notAfter) return false;
        try
        {
            return VerifyWith(file, Convert.FromHexString(cert.servicePublicKey));
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Verify against exactly one public key, no certificate path.</summary>
    private static bool VerifyWith(FileData file, byte[] publicKey)
    {
        try
        {
            var signer = new Ed25519Signer();
            signer.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            var payload = Payload(file.record);
            signer.BlockUpdate(payload, 0, payload.Length);
            return signer.VerifySignature(Convert.FromBase64String(file.signature));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether this .sislic gives this machine a seat.</summary>
    public static bool HasSeat(FileData file, string machine)
    {
        try
        {
            var id = MachineId.SeatId(machine);
            return file.record.seats.Any(s => s.id == id);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Unseal the slot key from the license this machine uses. Verifies the
    /// signature first. Throws InvalidDataException when the file is not signed
    /// by us, the machine has no seat, or it is not for this package (or, for
    /// a publisher file, this package does not carry a publisher slot).
    /// </summary>
    public static byte[] Unwrap(FileData file, SealedPackage pkg, string machine, byte[] publicKey)
    {
        if (!Verify(file, publicKey))
            throw new InvalidDataException(
                "The signature is not valid. The file was changed or was not issued by CydeMex.");

        var r = file.record;
        // from 0.97.0 a third kind exists: the publisher master key. Named
        // rather than falling through — a file of an unknown future kind
        // stays a hard stop.
        if (r.kind is not null && !r.IsPublisher && !r.IsPublisherKey)
            throw new InvalidDataException("This file is of an unknown kind.");

        // a publisher-key seat unlocks only the packages of its own id — the
        // same rule the content key derivation already enforces
        // cryptographically; the naming is for the error message.
        if (r.IsPublisherKey && (pkg.Header.publisherId != r.publisherId
            || !PublisherKeys.Owns(r.publisherId!, pkg.Header.packageId)))
            throw new InvalidDataException("This package belongs to another publisher.");

        // The bound fields must agree with the package being opened: the per-
        // seat AAD already makes a record for another package decrypt to
        // nothing, and the explicit check is what names the mismatch to the
        // customer instead of failing as a damaged key.
        if (r.kind is null && (r.packageId != pkg.Header.packageId || r.instrument != pkg.Header.instrument))
            throw new InvalidDataException("This file is for a different package.");
        if (r.IsPublisher && pkg.Header.publisher is null)
            throw new InvalidDataException(
                "This package was packaged and protected without a publisher slot; package and protect it again to open it with a Publisher file.");

        var raw = OpenSeat(r, machine);
        if (!r.IsPublisher)
            return r.IsPublisherKey ? PublisherKeys.ContentKey(raw, pkg.Header.packageId) : raw;
        return SealedPackage.UnwrapPublisherSlot(pkg.Header, raw);
    }

    /// <summary>
    /// Unseal THE package's content key from a plain package license
    /// (.sislic) — the path that opens a complete package (.sispkg). Unlike
    /// Unwrap there is no header to check against: here the file comes
    /// first. The signature is verified, the record names the package, and
    /// the seat key opens it.
    /// </summary>
    public static byte[] UnwrapFor(FileData file, string packageId, string instrument,
        string machine, byte[] publicKey)
    {
        if (!Verify(file, publicKey))
            throw new InvalidDataException(
                "The signature is not valid. The file was changed or was not issued by CydeMex.");

        var r = file.record;
        if (r.kind is not null || r.packageId != packageId || r.instrument != instrument)
            throw new InvalidDataException("This file is for a different package.");
        return OpenSeat(r, machine);
    }

    /// <summary>
    /// Unseal a publisher-key file's master key (0.95.0).
    /// </summary>
    public static byte[] UnwrapPublisherKey(FileData file, string machine, byte[] publicKey)
    {
        if (!Verify(file, publicKey))
            throw new InvalidDataException("The Publisher file signature is not valid.");
        if (!file.record.IsPublisherKey)
            throw new InvalidDataException("This is not a Publisher file (publisher-key.sislic).");
        return OpenSeat(file.record, machine);
    }

    private static byte[] OpenSeat(Record r, string machine)
    {
        var id = MachineId.SeatId(machine);
        var seat = r.seats.FirstOrDefault(s => s.id == id)
            ?? throw new InvalidDataException(
                "This file was issued to another computer. This computer's id is " + MachineId.Normalize(machine) + ".");

        byte[] wrapped, nonce;
        try
        {
            wrapped = Convert.FromBase64String(seat.wrappedKey ?? "");
            nonce = Convert.FromBase64String(seat.nonce ?? "");
        }
        catch (FormatException)
        {
            throw new InvalidDataException("The file is damaged.");
        }
        if (wrapped.Length != 32 + 16 || nonce.Length != 12)
            throw new InvalidDataException("The file is damaged.");

        var contentKey = new byte[32];
        try
        {
            using var gcm = new AesGcm(WrapKey(machine, Salt(r), r.licenseId), 16);
            gcm.Decrypt(nonce, wrapped.AsSpan(0, 32), wrapped.AsSpan(32, 16), contentKey, Aad(r, seat));
        }
        catch (CryptographicException)
        {
            throw new InvalidDataException("The file could not be unlocked on this computer.");
        }
        return contentKey;
    }

    public static FileData Load(string path)
    {
        FileData? file;
        try
        {
            file = JsonSerializer.Deserialize<FileData>(File.ReadAllBytes(path));
        }
        catch (JsonException)
        {
            throw new InvalidDataException($"The file is damaged: {path}");
        }
        if (file?.record is not { packageId: not null, seats: not null } || file.signature is null
            || file.record.seats.Any(s => s is null))
            throw new InvalidDataException($"The file is damaged: {path}");
        return file;
    }

    public static void Save(FileData file, string path)
    {
        File.WriteAllText(path, JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
    }
}
