/*
 * Protects the Programador with one PIN kept only as a salted PBKDF2-SHA256 hash in the settings
 * store, issues random session tokens held in memory with a 12-hour expiry, and counts failed
 * logins per remote key, locking that key for five minutes after five failures. LoginAsync runs
 * under a semaphore, so one attempt's lockout check, hash comparison and counter update finish
 * before the next begins. The guard middleware uses IsSessionValid, HasPinAsync, IsLoopback and
 * the cookie name defined here.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Http;
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Api;

/// <summary>
/// Acesso ao Programador: um PIN único e nunca em claro (PBKDF2-SHA256);
/// após cinco erros, bloqueio do IP por cinco minutos.
/// </summary>
public sealed class ProgrammerAuth
{
    public const string CookieName = "mrs_sess";
    public const string PinHashKey = "programmer.pin_hash";
    public const string PinSaltKey = "programmer.pin_salt";
    private const int Iterations = 120_000;
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    private readonly ISettingsStore _settings;
    private readonly ConcurrentDictionary<string, DateTime> _sessions = new();
    /// <summary>
    /// Per remote key: failures since the last success or lockout, and the UTC end of the lockout,
    /// which is MinValue when there is none.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Count, DateTime LockoutUntil)> _attempts = new();
    private readonly SemaphoreSlim _loginGate = new(1, 1);

    public ProgrammerAuth(ISettingsStore settings) => _settings = settings;

    public async Task<bool> HasPinAsync() =>
        !string.IsNullOrEmpty(await _settings.GetAsync(PinHashKey).ConfigureAwait(false));

    public async Task SetPinAsync(string pin)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        await _settings.SetAsync(PinSaltKey, Convert.ToBase64String(salt)).ConfigureAwait(false);
        await _settings.SetAsync(PinHashKey, Convert.ToBase64String(Hash(pin, salt))).ConfigureAwait(false);
        // Every existing token becomes invalid; this method does not check the PIN's length, which
        // IsValidPin does separately.
        _sessions.Clear(); // troca de PIN derruba as sessões
    }

    public static bool IsValidPin(string? pin) =>
        pin is not null && pin.Length is >= 4 and <= 32;

    /// <summary>Retorna o token da sessão ou null se o PIN for inválido ou o IP estiver bloqueado.</summary>
    public async Task<string?> LoginAsync(string remote, string pin, Func<DateTime>? now = null)
    {
        var clock = now ?? (() => DateTime.UtcNow);
        await _loginGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A locked-out attempt returns null without touching the counter, so it neither
            // extends nor resets the lockout.
            if (_attempts.TryGetValue(remote, out var a) && a.LockoutUntil > clock())
                return null;

            var hashB64 = await _settings.GetAsync(PinHashKey).ConfigureAwait(false);
            var saltB64 = await _settings.GetAsync(PinSaltKey).ConfigureAwait(false);
            // With no PIN stored, every login fails and is counted as a failure.
            if (string.IsNullOrEmpty(hashB64) || string.IsNullOrEmpty(saltB64) || pin is null)
                return Fail(remote, clock);

            var expected = Convert.FromBase64String(hashB64);
            var actual = Hash(pin, Convert.FromBase64String(saltB64));
            if (!CryptographicOperations.FixedTimeEquals(expected, actual))
                return Fail(remote, clock);

            _attempts.TryRemove(remote, out _);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            // Expiry is taken from the injected clock, while IsSessionValid compares it against
            // the real UTC time.
            _sessions[token] = clock().Add(SessionLifetime);
            return token;
        }
        finally
        {
            _loginGate.Release();
        }
    }

    public bool IsLockedOut(string remote) =>
        _attempts.TryGetValue(remote, out var a) && a.LockoutUntil > DateTime.UtcNow;

    public bool IsSessionValid(string? token)
    {
        if (string.IsNullOrEmpty(token) || !_sessions.TryGetValue(token, out var until))
            return false;
        if (until > DateTime.UtcNow) return true;
        _sessions.TryRemove(token, out _); // expirou
        return false;
    }

    public void Logout(string? token)
    {
        if (!string.IsNullOrEmpty(token)) _sessions.TryRemove(token, out _);
    }

    private string? Fail(string remote, Func<DateTime> clock)
    {
        // Trace: failures one to four store counts 1 to 4; the fifth sets the count to 0 and locks
        // for five minutes; after the lockout lapses the next failure stores count 1 again.
        _attempts.AddOrUpdate(
            remote,
            _ => (1, DateTime.MinValue),
            (_, old) => old.Count + 1 >= 5 ? (0, clock().AddMinutes(5)) : (old.Count + 1, DateTime.MinValue));
        return null;
    }

    private static byte[] Hash(string pin, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(pin, salt, Iterations, HashAlgorithmName.SHA256, 32);

    public static string RemoteKey(HttpContext ctx) =>
        ctx.Connection.RemoteIpAddress?.MapToIPv4().ToString() ?? "?";

    public static bool IsLoopback(HttpContext ctx)
    {
        var ip = ctx.Connection.RemoteIpAddress;
        return ip is not null && System.Net.IPAddress.IsLoopback(ip);
    }
}
