/*
 * Pairs tablets with a profile through short-lived, one-time numeric codes kept in memory, then
 * issues a random bearer token whose SHA-256 hash is persisted through PadRepository.
 * GeneratePairingCode must run first: it stores the code with the profile and permissions under a
 * lock. ExchangeCodeAsync consumes that code under the same lock and saves a new active device
 * record. ValidateToken later rehashes a presented token to find that device, and
 * RevokeDeviceAsync deactivates it. The plain token leaves the service only in the exchange
 * result; only its hash is stored.
 */
using Microsoft.Extensions.Logging;
using RadioAutomation.PadPro.Data;
using System.Security.Cryptography;
using System.Text;

namespace RadioAutomation.PadPro.Services;

/// <summary>
/// Serviço de pareamento de dispositivos (tablets) com o ControlPad.
/// Gera tokens seguros e gerencia dispositivos autorizados.
/// </summary>
public sealed class PadDeviceService
{
    private readonly PadRepository _repo;
    private readonly ILogger<PadDeviceService> _logger;

    // Cache em memória de códigos de pareamento pendentes (expiram em 5min)
    private readonly Dictionary<string, PairingCodeEntry> _pendingCodes = new();
    /// <summary>
    /// Every read and write of _pendingCodes happens inside a lock on this object, because
    /// Dictionary does not support concurrent mutation and generation and exchange may run on
    /// different threads.
    /// </summary>
    private readonly object _codesLock = new();

    public PadDeviceService(PadRepository repo, ILogger<PadDeviceService> logger)
    {
        _repo   = repo;
        _logger = logger;
    }

    // ——— Geração de código de pareamento ———

    /// <summary>
    /// Gera um código de pareamento de 6 dígitos com expiração de 5 minutos.
    /// O código é exibido na tela do ControlPad junto com QRCode.
    /// </summary>
    public PairingCodeDto GeneratePairingCode(string profileId, PadPermissions permissions)
    {
        var code   = GenerateCode();
        var expiry = DateTime.UtcNow.AddMinutes(5);

        // Expired entries are purged only here, when a new code is generated; the keys are copied
        // with ToList first because removing while enumerating Keys would throw.
        lock (_codesLock)
        {
            // Remover códigos expirados
            foreach (var key in _pendingCodes.Keys.Where(k => _pendingCodes[k].Expiry < DateTime.UtcNow).ToList())
                _pendingCodes.Remove(key);

            // The indexer overwrites the entry if a new random code equals a pending one, so the
            // earlier profile's code is replaced.
            _pendingCodes[code] = new PairingCodeEntry(code, profileId, permissions, expiry);
        }

        _logger.LogInformation("Código de pareamento gerado (perfil: {Profile}, expira: {Expiry})",
            profileId, expiry);

        var qrPayload = BuildQrPayload(code);

        return new PairingCodeDto(code, expiry, qrPayload);
    }

    /// <summary>
    /// Troca o código de pareamento pelo resultado — registra o dispositivo no banco.
    /// </summary>
    public async Task<PairingResultDto?> ExchangeCodeAsync(
        string code, string deviceName, string deviceModel)
    {
        PairingCodeEntry? entry;

        lock (_codesLock)
        {
            // An unknown, expired or already-used code yields null, and the caller registers
            // nothing.
            if (!_pendingCodes.TryGetValue(code, out entry))
                return null;
            if (entry.Expiry < DateTime.UtcNow)
            {
                _pendingCodes.Remove(code);
                return null;
            }
            // Removing the code inside the lock, before any await, makes it single-use: a second
            // concurrent exchange with the same code finds no entry.
            _pendingCodes.Remove(code); // single-use
        }

        // The "N" format gives 32 hex digits without hyphens.
        var deviceId  = Guid.NewGuid().ToString("N");
        var token     = GenerateToken();
        // Only this hash reaches the database; the plain token is returned once in the result and
        // cannot be recovered later.
        var tokenHash = HashToken(token);

        var device = new PadDevice
        {
            DeviceId    = deviceId,
            DeviceName  = deviceName,
            DeviceModel = deviceModel,
            ProfileId   = entry.ProfileId,
            Permissions = entry.Permissions,
            TokenHash   = tokenHash,
            PairedAt    = DateTime.UtcNow,
            LastSeenAt  = DateTime.UtcNow,
            IsActive    = true
        };

        await _repo.SaveDeviceAsync(device);

        _logger.LogInformation("Tablet pareado: {Name} ({Model}) → {DeviceId}", deviceName, deviceModel, deviceId);

        return new PairingResultDto(deviceId, token, device.ProfileId);
    }

    // ——— Validação de token ———

    /// <summary>Valida token e retorna o dispositivo. Retorna false se inválido.</summary>
    public bool ValidateToken(string token, out PadDevice? device)
    {
        // The same token always hashes to the same hex string, so lookup by hash works without
        // storing the token itself.
        var hash   = HashToken(token);
        device     = _repo.FindDeviceByTokenHash(hash);

        if (device is null || !device.IsActive)
            return false;

        // The last-seen update is started but not awaited, so validation returns without waiting
        // for it.
        _ = _repo.UpdateLastSeenAsync(device.DeviceId, DateTime.UtcNow);
        return true;
    }

    // ——— Revogação ———

    public async Task RevokeDeviceAsync(string deviceId)
    {
        await _repo.DeactivateDeviceAsync(deviceId);
        _logger.LogInformation("Tablet revogado: {DeviceId}", deviceId);
    }

    // ——— Consultas ———

    public Task<IReadOnlyList<PadDevice>> GetAllDevicesAsync() =>
        _repo.GetAllDevicesAsync();

    // ——— Utilitários privados ———

    private static string GenerateCode() =>
        RandomNumberGenerator.GetInt32(100_000, 999_999).ToString("D6");

    private static string GenerateToken()
    {
        var bytes = new byte[32];
        RandomNumberGenerator.Fill(bytes);
        // Thirty-two bytes encode to 44 Base64 characters ending in one '='. Swapping '+' and '/'
        // and trimming the padding leaves 43 URL-safe characters.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// SHA-256 yields 32 bytes, which Convert.ToHexString renders as 64 uppercase hex characters.
    /// </summary>
    private static string HashToken(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    private static string BuildQrPayload(string code)
    {
        // Formato: midiapadpro://pair?code=XXXXXX&host=IP
        return $"midiapadpro://pair?code={code}&host={{HOST_PLACEHOLDER}}";
    }
}

// ——— Modelos ———

public sealed class PadDevice
{
    public string DeviceId    { get; set; } = string.Empty;
    public string DeviceName  { get; set; } = string.Empty;
    public string DeviceModel { get; set; } = string.Empty;
    public string ProfileId   { get; set; } = string.Empty;
    /// <summary>
    /// A new device gets default permissions: trigger and mix allowed, every other flag false.
    /// </summary>
    public PadPermissions Permissions { get; set; } = new();
    public string TokenHash   { get; set; } = string.Empty;
    public DateTime PairedAt  { get; set; }
    public DateTime LastSeenAt { get; set; }
    public bool IsActive      { get; set; }
}

public sealed class PadPermissions
{
    public bool CanTrigger      { get; set; } = true;
    public bool CanMix          { get; set; } = true;
    public bool CanEditPlaylist { get; set; }
    public bool IsOperator      { get; set; }
    public bool IsAdmin         { get; set; }
}

public sealed record PairingCodeDto(string Code, DateTime Expiry, string QrPayload);
public sealed record PairingResultDto(string DeviceId, string Token, string ProfileId);

/// <summary>
/// The entry keeps the caller's PadPermissions reference, and ExchangeCodeAsync assigns that same
/// object to the saved device.
/// </summary>
internal sealed class PairingCodeEntry(
    string Code, string ProfileId, PadPermissions Permissions, DateTime Expiry)
{
    public string          Code        { get; } = Code;
    public string          ProfileId   { get; } = ProfileId;
    public PadPermissions  Permissions { get; } = Permissions;
    public DateTime        Expiry      { get; } = Expiry;
}
