/*
 * Activation and deactivation calls to the store's license service, each sending a small JSON body
 * through one shared POST helper. Activation reads the package header, sends the order code,
 * package id and normalized machine id, and saves the returned license file only after it passes
 * the signature, package and seat checks. Deactivation asks the store to free a seat. It treats
 * "already removed" as success, and the package-based overload then deletes the local license
 * file. Non-200 answers become InvalidDataException carrying the status and reason code in Data,
 * and network failures or timeouts become IOException.
 */
using System.Text.Json;

namespace InstrumentStudio.Core.Sealing;

// The store's license service: the order code plus the machine id are exchanged for
// the signed license file.
public static class LicenseServiceClient {
  /// <summary>
  /// Used when no base URL is given. The trailing slash matters because Uri resolution appends
  /// "activate" after it; without the slash, the last segment would be replaced.
  /// </summary>
  public const string DefaultBase = "https://store.example/license/v1/";

  /// <summary>
  /// AlreadyRemoved is true, with SeatsFreed 0, whenever the store reports the seat as already
  /// gone, whether in an error response or in an ok:false body.
  /// </summary>
  public sealed record DeactivateResult(bool AlreadyRemoved, int SeatsFreed);

  // Activates this computer for the package at sisxPath. It saves only a license that
  // passes verification, for this computer, for this package.
  public static async Task<string> ActivateAsync(
      string sisxPath, string licenseKey, string baseUrl = null,
      HttpMessageHandler handler = null, string machine = null, byte[] publicKey = null, string licensesFolder = null) {
    if (string.IsNullOrWhiteSpace(licenseKey))
      throw new ArgumentException("Enter the order code from your purchase.");
    var pkg = SealedPackage.Read(sisxPath);
    // The machine id is normalized once, so the request and the HasSeat check compare the same
    // form.
    machine = MachineId.Normalize(machine ?? MachineId.Current());
    var text = await PostAsync("activate", new {
      licenseKey = licenseKey.Trim(), packageId = pkg.Header.packageId, machine }, baseUrl, handler);
    SealedLicense.FileData file;
    try { file = JsonSerializer.Deserialize<SealedLicense.FileData>(text) ?? throw new JsonException(); }
    catch (JsonException) { throw new InvalidDataException("The store sent something that is not a purchase file."); }
    // The signature is checked before any record field is compared, so the package and seat checks
    // only read signed data.
    if (!SealedLicense.Verify(file, publicKey ?? TrustRoot.Bytes, DateTimeOffset.UtcNow))
      throw new InvalidDataException("The file did not pass the signature check. It was not saved.");
    if (file.record.packageId != pkg.Header.packageId || file.record.instrument != pkg.Header.instrument)
      throw new InvalidDataException("The store sent a file for a different package. It was not saved.");
    // The file must carry the seat we asked for.
    if (!SealedLicense.HasSeat(file, machine))
      throw new InvalidDataException("The store sent a file for another computer. It was not saved.");
    // The same key that verified the file is passed on to the save.
    return LicenseStore.SaveActivated(text, file, machine, publicKey ?? TrustRoot.Bytes, licensesFolder);
  }

  // Free this computer's seat so the license can be moved to another one. The local
  // license file is deleted only after the store has confirmed the removal.
  public static async Task<DeactivateResult> DeactivateAsync(
      string sisxPath, string licenseKey, string baseUrl = null,
      HttpMessageHandler handler = null, string machine = null,
      string licensesFolder = null, string licenseId = null) {
    var pkg = SealedPackage.Read(sisxPath);
    machine = MachineId.Normalize(machine ?? MachineId.Current());
    // Any failure throws here, so the local file is never deleted unless the store confirmed or
    // reported the seat already removed.
    var result = await DeactivateByIdAsync(pkg.Header.packageId, machine, licenseId, baseUrl, handler, licenseKey);
    var file = Path.Combine(licensesFolder ?? SealedLicense.LicensesFolder, pkg.Header.packageId + ".sislic");
    if (File.Exists(file)) File.Delete(file);
    return result;
  }

  // By identity (packageId + machine): no local license file is needed. Idempotent.
  public static async Task<DeactivateResult> DeactivateByIdAsync(
      string packageId, string machine, string licenseId,
      string baseUrl = null, HttpMessageHandler handler = null, string licenseKey = null) {
    // A blank licenseId or licenseKey is left out of the request rather than sent empty.
    var req = new Dictionary<string, string> { ["packageId"] = packageId, ["machine"] = MachineId.Normalize(machine) };
    if (!string.IsNullOrWhiteSpace(licenseId)) req["licenseId"] = licenseId;
    if (!string.IsNullOrWhiteSpace(licenseKey)) req["licenseKey"] = licenseKey.Trim();
    string text;
    // The "already_removed" reason can arrive on a non-200 response. Other service errors and
    // IOExceptions propagate to the caller.
    try { text = await PostAsync("deactivate", req, baseUrl, handler); }
    catch (InvalidDataException ex) when (ErrorInfo(ex).Reason == "already_removed")
      { return new DeactivateResult(true, 0); }   // already removed
    var (ok, reason, freed) = ParseOk(text);
    if (ok is false && reason == "already_removed") return new DeactivateResult(true, 0);
    // Only an explicit false fails; a body without a boolean ok counts as success. A false with no
    // reason gives "The store did not free this computer."
    if (ok is false) throw ServiceError(System.Net.HttpStatusCode.OK, reason, "The store did not free this computer" + (reason == null ? "." : ": " + reason + "."));
    return new DeactivateResult(false, freed);
  }

  // Carries the HTTP status and the store's reason code in the exception's Data.
  static InvalidDataException ServiceError(System.Net.HttpStatusCode status, string reason, string message)
    => new(message) { Data = { ["veltevik.status"] = (int)status, ["veltevik.reason"] = reason } };

  /// <summary>
  /// Either part is null when the exception was not built by ServiceError.
  /// </summary>
  public static (int? Status, string Reason) ErrorInfo(Exception ex)
    => (ex.Data["veltevik.status"] as int?, ex.Data["veltevik.reason"] as string);

  // Reads ok, reason and seatsFreed from a store response.
  static (bool? Ok, string Reason, int Freed) ParseOk(string body) {
    try {
      using var doc = JsonDocument.Parse(body);
      var r = doc.RootElement;
      var ok = r.TryGetProperty("ok", out var o) && o.ValueKind is JsonValueKind.True or JsonValueKind.False ? o.GetBoolean() : (bool?)null;
      var reason = r.TryGetProperty("reason", out var rr) && rr.ValueKind == JsonValueKind.String ? rr.GetString() : null;
      // A non-integer seatsFreed such as 1.5 makes GetInt32 throw, so the whole parse falls back
      // to (null, null, 0).
      var freed = r.TryGetProperty("seatsFreed", out var f) && f.ValueKind == JsonValueKind.Number ? f.GetInt32() : 0;
      return (ok, reason, freed);
    } catch { return ((bool?)null, null, 0); }
  }

  static async Task<string> PostAsync(string path, object payload, string baseUrl, HttpMessageHandler handler) {
    // With a caller's handler, disposeHandler is false, so disposing this client leaves that
    // handler usable.
    using var http = handler == null ? new HttpClient() : new HttpClient(handler, false);
    http.Timeout = TimeSpan.FromSeconds(30);
    var url = new Uri(new Uri(baseUrl ?? DefaultBase), path);
    HttpResponseMessage res;
    try { res = await http.PostAsync(url, new StringContent(JsonSerializer.Serialize(payload), System.Text.Encoding.UTF8, "application/json")); }
    catch (HttpRequestException ex) { throw new IOException("Could not reach the store: " + ex.Message); }
    catch (TaskCanceledException) { throw new IOException("The store did not answer within 30 seconds."); }
    var text = await res.Content.ReadAsStringAsync();
    // Any status other than 200, including other 2xx codes, is treated as an error.
    if (res.StatusCode != System.Net.HttpStatusCode.OK)
      throw ServiceError(res.StatusCode, ParseOk(text).Reason, ErrorText(res.StatusCode, text));
    return text;
  }

  static string ErrorText(System.Net.HttpStatusCode status, string body) {
    try {
      using var doc = JsonDocument.Parse(body);
      if (doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String)
        return m.GetString();
    } catch (JsonException) { }
    // With no string message in the body, a 404 gives "The store answered 404 NotFound."
    return "The store answered " + (int)status + " " + status + ".";
  }
}
