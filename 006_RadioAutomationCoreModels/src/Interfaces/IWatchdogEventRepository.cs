/*
 * Append-only contract: its single method stores a WatchdogEvent.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IWatchdogEventRepository
{
    Task AddAsync(WatchdogEvent ev);
}
