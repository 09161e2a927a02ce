/*
 * Holds the current license, which may be null, and answers feature checks. Activates by key,
 * initializes, revalidates, starts, and raises LicenseChanged.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ILicenseService
{
    License? CurrentLicense { get; }
    bool IsActivated { get; }
    bool HasFeature(string feature);
    Task<LicenseActivationResult> ActivateAsync(string licenseKey);
    Task InitializeAsync();
    Task RevalidateAsync();
    void Start();
    event EventHandler? LicenseChanged;
}
