/*
 * Gets, saves or clears a cached license token; a get may return null.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ILicenseCacheRepository
{
    Task<CachedLicenseToken?> GetAsync();
    Task SaveAsync(CachedLicenseToken token);
    Task ClearAsync();
}
