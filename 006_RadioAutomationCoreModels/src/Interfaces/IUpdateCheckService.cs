/*
 * Starts update checks, checks on demand, and raises UpdateAvailable with an UpdateInfo.
 */
using RadioAutomation.Core.Models;

namespace RadioAutomation.Core.Interfaces;

public interface IUpdateCheckService
{
    string ReleasesPageUrl { get; }
    void Start();
    Task CheckNowAsync();
    event EventHandler<UpdateInfo>? UpdateAvailable;
}
