/*
 * Holds the current license in memory and keeps it in step with a signed server token and a local
 * cache. InitializeAsync restores a cached token only if its signature verifies and its offline
 * window is still open. ActivateAsync and RevalidateAsync fetch a fresh payload and signature
 * pair, verify it, save it to the cache, parse it into CurrentLicense and raise LicenseChanged.
 * Start schedules RevalidateAsync on a timer.
 */
using System.Text.Json;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Licensing;

public class LicenseService : ILicenseService
{
    /// <summary>
    /// With the one-minute first delay set in Start, checks run at about 1 min, 12 h 1 min, 24 h 1
    /// min and so on after Start.
    /// </summary>
    private static readonly TimeSpan RevalidationInterval = TimeSpan.FromHours(12);

    private readonly LicenseApiClient _apiClient;
    private readonly ILicenseCacheRepository _cacheRepository;
    private readonly InstallationIdProvider _installationIdProvider;
    private Timer? _revalidationTimer;

    public License? CurrentLicense { get; private set; }
    /// <summary>
    /// True whenever a parsed license is held; Status and ExpiresAt play no part here.
    /// </summary>
    public bool IsActivated => CurrentLicense != null;

    public event EventHandler? LicenseChanged;

    public LicenseService(LicenseApiClient apiClient, ILicenseCacheRepository cacheRepository,
        InstallationIdProvider installationIdProvider)
    {
        _apiClient = apiClient;
        _cacheRepository = cacheRepository;
        _installationIdProvider = installationIdProvider;
    }

    /// <summary>Attempts to load a previously cached, still-valid token at startup.</summary>
    public async Task InitializeAsync()
    {
        var cached = await _cacheRepository.GetAsync();
        // A missing cache, a bad signature and a passed offline window all return silently,
        // leaving CurrentLicense null with no event raised.
        if (cached == null) return;

        if (!TokenSignatureVerifier.Verify(cached.TokenBlob, cached.Signature)) return;
        // Once local time passes OfflineValidUntil, only ActivateAsync can restore a license,
        // because RevalidateAsync does nothing while none is held.
        if (DateTime.Now > cached.OfflineValidUntil) return;

        CurrentLicense = ParsePayload(cached.TokenBlob);
    }

    public bool HasFeature(string feature) => CurrentLicense?.HasFeature(feature) ?? false;

    public async Task<LicenseActivationResult> ActivateAsync(string licenseKey)
    {
        var installationId = await _installationIdProvider.GetOrCreateAsync();
        var machineName = Environment.MachineName;
        var appVersion = typeof(LicenseService).Assembly.GetName().Version?.ToString() ?? "0.0.0";

        var result = await _apiClient.ActivateAsync(licenseKey, installationId, machineName, appVersion);
        if (!result.Success)
            return new LicenseActivationResult { Success = false, ErrorMessage = result.ErrorMessage };

        // The pair is verified before anything is saved or parsed, so a failing pair leaves the
        // cache, CurrentLicense and listeners untouched.
        if (!TokenSignatureVerifier.Verify(result.PayloadJson!, result.Signature!))
            return new LicenseActivationResult
            {
                Success = false,
                ErrorMessage = "Assinatura do servidor inválida — ativação recusada."
            };

        // If saving throws, the exception propagates and CurrentLicense keeps its previous value.
        await PersistTokenAsync(result.PayloadJson!, result.Signature!);
        CurrentLicense = ParsePayload(result.PayloadJson!);
        LicenseChanged?.Invoke(this, EventArgs.Empty);
        return new LicenseActivationResult { Success = true };
    }

    public void Start()
    {
        // The first run comes one minute after Start, then one every RevalidationInterval. The
        // callback starts RevalidateAsync without awaiting it, and ??= keeps the first timer if
        // Start is called again.
        _revalidationTimer ??= new Timer(
            _ => _ = RevalidateAsync(),
            null,
            TimeSpan.FromMinutes(1),
            RevalidationInterval);
    }

    public async Task RevalidateAsync()
    {
        if (!IsActivated) return;

        var installationId = await _installationIdProvider.GetOrCreateAsync();
        var result = await _apiClient.ValidateAsync(installationId);

        if (!result.Success)
        {
            // Server explicitly rejected it (revoked/not found) — only invalidate on a
            // conclusive server answer, not on network failure (offline tolerance).
            if (!result.IsNetworkFailure)
            {
                CurrentLicense = null;
                await _cacheRepository.ClearAsync();
                LicenseChanged?.Invoke(this, EventArgs.Empty);
            }

            return;
        }

        // A success reply whose signature fails is ignored, and the current license and cache stay
        // as they were.
        if (!TokenSignatureVerifier.Verify(result.PayloadJson!, result.Signature!))
            return;

        // Every successful revalidation rewrites the cache, refreshing LastValidatedAt and the
        // payload's OfflineValidUntil, and raises LicenseChanged even when nothing in the license
        // changed.
        await PersistTokenAsync(result.PayloadJson!, result.Signature!);
        CurrentLicense = ParsePayload(result.PayloadJson!);
        LicenseChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task PersistTokenAsync(string payloadJson, string signature)
    {
        // The exact signed string is kept as TokenBlob, so InitializeAsync can later verify the
        // same bytes the signature covers.
        var payload = JsonSerializer.Deserialize<LicensePayloadDto>(payloadJson, JsonOptions)!;
        await _cacheRepository.SaveAsync(new CachedLicenseToken
        {
            InstallationId = payload.InstallationId,
            LicenseId = payload.LicenseId,
            Plan = payload.Plan,
            FeaturesJson = JsonSerializer.Serialize(payload.Features),
            TokenBlob = payloadJson,
            Signature = signature,
            IssuedAt = payload.IssuedAt,
            ExpiresAt = payload.ExpiresAt,
            OfflineValidUntil = payload.OfflineValidUntil,
            LastValidatedAt = DateTime.Now
        });
    }

    /// <summary>
    /// JSON fields that are absent keep the DTO defaults: empty strings, an empty feature list,
    /// zero MaxDevices and Status "ACTIVE".
    /// </summary>
    private static License ParsePayload(string payloadJson)
    {
        var payload = JsonSerializer.Deserialize<LicensePayloadDto>(payloadJson, JsonOptions)!;
        return new License
        {
            LicenseId = payload.LicenseId,
            InstallationId = payload.InstallationId,
            Plan = payload.Plan,
            Features = payload.Features,
            MaxDevices = payload.MaxDevices,
            IssuedAt = payload.IssuedAt,
            ExpiresAt = payload.ExpiresAt,
            OfflineValidUntil = payload.OfflineValidUntil,
            Status = payload.Status
        };
    }

    /// <summary>
    /// JsonOptions matches names case-insensitively, so "licenseId" in the payload fills LicenseId.
    /// </summary>
    private sealed class LicensePayloadDto
    {
        public string LicenseId { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string Plan { get; set; } = "";
        public List<string> Features { get; set; } = new();
        public int MaxDevices { get; set; }
        public DateTime IssuedAt { get; set; }
        public DateTime ExpiresAt { get; set; }
        public DateTime OfflineValidUntil { get; set; }
        public string Status { get; set; } = "ACTIVE";
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
}
