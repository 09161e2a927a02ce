/*
 * Severity of one verification finding, from Ok up to Error.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

public enum MsCheckLevel
{
    Ok,
    Warning,
    Error,
}
