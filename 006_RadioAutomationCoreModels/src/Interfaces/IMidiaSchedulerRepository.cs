/*
 * Storage contract for the MidiaScheduler module. It covers settings, a UI mode per operator key,
 * a last folder per context, sources per kind with an optional template, block templates with a
 * default, program models and events. Saves return an int, and lookups by id may return null.
 */
using RadioAutomation.Core.Models.MidiaScheduler;

namespace RadioAutomation.Core.Interfaces;

public interface IMidiaSchedulerRepository
{
    Task<MsSettings> GetSettingsAsync();
    Task SaveSettingsAsync(MsSettings settings);
    Task<MsUiMode> GetUiModeAsync(string operatorKey);
    Task SetUiModeAsync(string operatorKey, MsUiMode mode);
    Task<string?> GetLastFolderAsync(string context);
    Task SetLastFolderAsync(string context, string? folder);

    Task<IReadOnlyList<MsSource>> GetSourcesAsync(int? templateId = null);
    /// <summary>
    /// Replacement takes a source kind, and templateId defaults to null as in GetSourcesAsync.
    /// </summary>
    Task ReplaceSourcesAsync(MsSourceKind kind, IReadOnlyList<MsSource> sources, int? templateId = null);

    Task<IReadOnlyList<MsBlockTemplate>> GetTemplatesAsync();
    Task<MsBlockTemplate?> GetTemplateAsync(int id);
    Task<int> SaveTemplateAsync(MsBlockTemplate template);
    Task DeleteTemplateAsync(int id);
    Task SetDefaultTemplateAsync(int id);

    Task<IReadOnlyList<MsProgramModel>> GetProgramModelsAsync();
    Task<MsProgramModel?> GetProgramModelAsync(int id);
    Task<int> SaveProgramModelAsync(MsProgramModel model);
    Task DeleteProgramModelAsync(int id);

    Task<IReadOnlyList<MsEvent>> GetEventsAsync();
    Task<MsEvent?> GetEventAsync(int id);
    Task<int> SaveEventAsync(MsEvent ev);
    Task DeleteEventAsync(int id);
    /// <summary>
    /// Skipping takes an event id and a DateOnly day, with no time part.
    /// </summary>
    Task SkipEventDayAsync(int eventId, DateOnly day);
}
