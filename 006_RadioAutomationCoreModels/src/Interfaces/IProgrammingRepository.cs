/*
 * Storage for clocks and radio programs; each save returns an int, and each delete takes an id.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IProgrammingRepository
{
    Task<IReadOnlyList<Clock>> GetClocksAsync();
    Task<int> SaveClockAsync(Clock clock);
    Task DeleteClockAsync(int id);
    Task<IReadOnlyList<RadioProgram>> GetProgramsAsync();
    Task<int> SaveProgramAsync(RadioProgram program);
    Task DeleteProgramAsync(int id);
}
