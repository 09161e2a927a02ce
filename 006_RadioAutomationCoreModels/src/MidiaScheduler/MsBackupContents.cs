namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>O que um backup guarda, para conferir antes de restaurar.</summary>
public record MsBackupContents(int Sources, int Templates, int ProgramModels, int Events, int Grids, DateTime? UpdatedAt);
