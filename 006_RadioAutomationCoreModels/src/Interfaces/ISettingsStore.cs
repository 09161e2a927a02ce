/*
 * String key-value store; values are nullable on read and write.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ISettingsStore
{
    Task<string?> GetAsync(string key);
    Task SetAsync(string key, string? value);
}
