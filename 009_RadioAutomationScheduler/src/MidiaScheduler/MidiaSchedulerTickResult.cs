namespace RadioAutomation.Scheduler.MidiaScheduler;

/// <summary>
/// What one scheduler refill pass found. Positional record, so it deconstructs straight
/// into two locals.
/// </summary>
public readonly record struct MidiaSchedulerTickResult(int Added, bool UseOwnProgramming);
