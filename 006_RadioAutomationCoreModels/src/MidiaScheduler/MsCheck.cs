namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Um achado da verificação: nível, área, o que há e, quando houver, como resolver.</summary>
public record MsCheck(MsCheckLevel Level, string Area, string Message, string? Hint = null);
