/*
 * License terms issued for an installation, plus a cached token form of them. The cached token
 * holds the same fields, with features stored as a JSON string, along with a token blob, a
 * signature and the last validation time.
 */
namespace RadioAutomation.Core.Models;

public class License
{
    public string LicenseId { get; set; } = string.Empty;
    public string InstallationId { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public List<string> Features { get; set; } = [];
    public int MaxDevices { get; set; }
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime OfflineValidUntil { get; set; }
    public string Status { get; set; } = "ACTIVE";

    /// <summary>
    /// Feature lookup ignores case, so a stored "cart" matches "Cart"; an empty Features list
    /// matches nothing.
    /// </summary>
    public bool HasFeature(string feature) => Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
}

public class CachedLicenseToken
{
    public string InstallationId { get; set; } = string.Empty;
    public string LicenseId { get; set; } = string.Empty;
    public string Plan { get; set; } = string.Empty;
    public string FeaturesJson { get; set; } = "[]";
    public DateTime IssuedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime OfflineValidUntil { get; set; }
    public DateTime LastValidatedAt { get; set; }
    public string TokenBlob { get; set; } = string.Empty;
    public string Signature { get; set; } = string.Empty;
}
