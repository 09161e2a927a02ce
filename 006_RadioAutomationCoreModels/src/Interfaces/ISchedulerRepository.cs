/*
 * Persistence for scheduler definitions and their occurrences: definition CRUD, adding
 * occurrences, existence checks, due and upcoming queries by time, and status updates.
 */
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface ISchedulerRepository
{
    Task<IReadOnlyList<SchedulerDefinition>> GetDefinitionsAsync();
    Task<int> AddDefinitionAsync(SchedulerDefinition definition);
    Task UpdateDefinitionAsync(SchedulerDefinition definition);
    Task DeleteDefinitionAsync(int id);
    Task AddOccurrenceAsync(SchedulerOccurrence occurrence);
    /// <summary>
    /// Existence is checked by definition id plus an exact occurrence time.
    /// </summary>
    Task<bool> OccurrenceExistsAsync(int definitionId, DateTime occurrenceAt);
    Task<bool> AnyOccurrenceExistsForDefinitionAsync(int definitionId);
    Task<IReadOnlyList<SchedulerOccurrence>> GetDueOccurrencesAsync(DateTime now);
    Task<IReadOnlyList<SchedulerOccurrence>> GetUpcomingOccurrencesAsync(DateTime from, DateTime to);
    /// <summary>
    /// actualAt is optional and defaults to null.
    /// </summary>
    Task UpdateOccurrenceStatusAsync(int occurrenceId, SchedulerOccurrenceStatus status, DateTime? actualAt = null);
}
