namespace RadioAutomation.Api;

/// <summary>Login request body: the programmer PIN.</summary>
public sealed record LoginDto(string Pin);

/// <summary>Programming settings: whether fields are pre-filled and the default clock.</summary>
public sealed record ProgrammingSettingsDto(bool AutoFill, int? DefaultClockId);
