/*
 * Returns a per-installation identifier: it reads it from the settings store, or generates and
 * saves a new GUID when none is stored, then caches it in memory for later calls.
 */
using RadioAutomation.Core.Interfaces;

namespace RadioAutomation.Licensing;

public class InstallationIdProvider
{
    private const string SettingKey = "license.installation_id";
    private readonly ISettingsStore _settingsStore;
    private string? _cached;

    public InstallationIdProvider(ISettingsStore settingsStore)
    {
        _settingsStore = settingsStore;
    }

    public async Task<string> GetOrCreateAsync()
    {
        if (_cached != null) return _cached;

        var existing = await _settingsStore.GetAsync(SettingKey);
        if (!string.IsNullOrWhiteSpace(existing))
        {
            _cached = existing;
            return existing;
        }

        // The "D" format gives the hyphenated 36-character form: 32 hex digits in five groups.
        var generated = Guid.NewGuid().ToString("D");
        await _settingsStore.SetAsync(SettingKey, generated);
        _cached = generated;
        return generated;
    }
}
