/*
 * Exercises the licence service and the update check against real services built over a throwaway
 * SQLite database in a temporary folder. Each test instance builds its own provider with the data
 * and licensing registrations. The activation tests point the licence server address at a test
 * endpoint through the settings store. They check that refused, unreachable or badly signed
 * activations leave no licence, feature or cached token behind. The update check is tested as a
 * pure parse of a site manifest against a fixed current version.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using LicenseServer;
using Microsoft.Extensions.DependencyInjection;
using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;
using RadioAutomation.Data;
using RadioAutomation.Licensing;

namespace RadioAutomation.Tests.Licensing;

public sealed class LicensingTests : IDisposable
{
    /// <summary>
    /// A GUID in N format has no dashes and differs per test instance, so test instances do not
    /// share a database file or folder.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "ra-lic-" + Guid.NewGuid().ToString("N"));
    private readonly ServiceProvider _services;

    public LicensingTests()
    {
        Directory.CreateDirectory(_dir);
        // Database, covers and backups all live under _dir, so Dispose can remove everything with
        // one recursive delete.
        _services = new ServiceCollection()
            .AddRadioAutomationData(Path.Combine(_dir, "radio.db"), Path.Combine(_dir, "covers"), Path.Combine(_dir, "backups"))
            .AddRadioAutomationLicensing()
            .BuildServiceProvider();
    }

    public void Dispose()
    {
        _services.Dispose();
        // Pooled SQLite connections can keep radio.db open after the provider is disposed;
        // clearing the pools releases the file so the recursive delete below can succeed.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }

    /// <summary>
    /// Stores the address under the license.server_url setting and then resolves the service from
    /// the same provider, so the service works against this test's database and the given server.
    /// </summary>
    private async Task<ILicenseService> LicenseServiceAt(string serverUrl)
    {
        await _services.GetRequiredService<ISettingsStore>().SetAsync("license.server_url", serverUrl);
        return _services.GetRequiredService<ILicenseService>();
    }

    [Fact]
    public async Task Activation_refused_by_the_server_fails_with_its_word_and_leaves_no_licence()
    {
        using var server = new RefusingLicenseServer();
        var license = await LicenseServiceAt(server.Url);

        var result = await license.ActivateAsync("ABCD-1234-EFGH-5678");

        Assert.False(result.Success);
        Assert.Equal(RefusingLicenseServer.ActivationRefused, result.ErrorMessage);
        Assert.Null(license.CurrentLicense);
        Assert.False(license.HasFeature("streaming"));
        // Besides the in-memory state, the persisted cache must also stay empty, so nothing of a
        // refused key is left in the database.
        Assert.Null(await _services.GetRequiredService<ILicenseCacheRepository>().GetAsync());
    }

    [Fact]
    public async Task Activation_with_the_server_unreachable_reports_it_and_leaves_no_licence()
    {
        // Binding to port 0 lets the OS pick a free port; stopping the listener straight away
        // leaves a port with nothing listening on it, so connecting there fails.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var closedPort = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var license = await LicenseServiceAt($"http://127.0.0.1:{closedPort}");

        var result = await license.ActivateAsync("ABCD-1234-EFGH-5678");

        Assert.False(result.Success);
        Assert.Equal("Servidor de licenciamento inacessível.", result.ErrorMessage);
        Assert.False(license.IsActivated);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Cached_token_whose_signature_does_not_verify_is_refused(bool signedByAnotherKey)
    {
        // The payload and the cached fields are otherwise valid, with expiry a year ahead and the
        // offline limit 30 days ahead, so the signature is the only thing that can make
        // InitializeAsync refuse the token.
        var payload = JsonSerializer.Serialize(new
        {
            licenseId = "LIC-1", installationId = "INST-1", plan = "pro", features = new[] { "streaming" },
            issuedAt = DateTime.Now, expiresAt = DateTime.Now.AddYears(1), offlineValidUntil = DateTime.Now.AddDays(30)
        });
        string signature;
        if (signedByAnotherKey)
        {
            // A freshly created P-256 key yields a well-formed SHA-256 DER signature over the
            // payload, yet one made by a key other than the one the service checks against.
            using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            signature = Convert.ToBase64String(otherKey.SignData(Encoding.UTF8.GetBytes(payload),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        }
        else
        {
            // The other case uses a fixed base64 literal instead of a signature made over the
            // payload.
            signature = "bm90IGEgc2lnbmF0dXJl";
        }

        await _services.GetRequiredService<ILicenseCacheRepository>().SaveAsync(new CachedLicenseToken
        {
            InstallationId = "INST-1", LicenseId = "LIC-1", Plan = "pro", FeaturesJson = "[\"streaming\"]",
            TokenBlob = payload, Signature = signature, IssuedAt = DateTime.Now, ExpiresAt = DateTime.Now.AddYears(1),
            OfflineValidUntil = DateTime.Now.AddDays(30), LastValidatedAt = DateTime.Now
        });
        var license = _services.GetRequiredService<ILicenseService>();

        // InitializeAsync reads the cached token; when its signature fails verification, the
        // service must neither mark the licence activated nor grant its features.
        await license.InitializeAsync();

        Assert.False(license.IsActivated);
        Assert.False(license.HasFeature("streaming"));
    }

    [Theory]
    [InlineData("""{"version":"99.0.0","downloadUrl":"https://product-site.example/setup.exe"}""", "https://product-site.example/setup.exe")]
    [InlineData("""{"version":"99.0.0","pageUrl":"https://product-site.example/novidades"}""", "https://product-site.example/novidades")]
    [InlineData("""{"version":"1.0.0","downloadUrl":"https://product-site.example/setup.exe"}""", null)]
    [InlineData("""{"version":"99.0.0","downloadUrl":"https://elsewhere.example/setup.exe"}""", null)]
    [InlineData("""{"version":"99.0.0","downloadUrl":"http://product-site.example/setup.exe"}""", null)]
    [InlineData("""{"downloadUrl":"https://product-site.example/setup.exe"}""", null)]
    public void Site_manifest_offers_only_a_newer_version_with_an_https_link_on_the_site(string json, string? expectedUrl)
    {
        // The current version is 1.0.0. A manifest yields an update only when it has a version,
        // that version is higher, and its link uses https on the site's own host; the link is
        // downloadUrl, or pageUrl when that is the only one. Every other row expects null.
        var update = UpdateCheckService.ParseSiteManifest(json, UpdateCheckService.SiteUrl, new Version(1, 0, 0));

        Assert.Equal(expectedUrl, update?.DownloadUrl);
    }
}
