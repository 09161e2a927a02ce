namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>
/// Pastas de músicas para o piloto automático do estúdio, gravadas em <c>piloto.json</c>.
/// </summary>
public class MsAutopilotFile
{
    public const string FileName = "piloto.json";

    /// <summary>Pastas de emergência, em ordem de preferência.</summary>
    public List<string> EmergencyFolders { get; set; } = [];

    /// <summary>Pastas de música, usadas quando não há pastas de emergência.</summary>
    public List<string> MusicFolders { get; set; } = [];

    /// <summary>Pastas em uso: as de emergência ou, sem nenhuma, as de música.</summary>
    public IReadOnlyList<string> Folders => EmergencyFolders.Count > 0 ? EmergencyFolders : MusicFolders;

    public DateTime UpdatedAt { get; set; }
}
