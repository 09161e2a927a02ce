namespace RadioAutomation.Core.Models;

/// <summary>Registro de atualização disponível, lido do release.json do servidor de atualização.</summary>
public class UpdateInfo
{
    /// <summary>Versão completa (ex.: "0.7.0"), comparada com a do assembly em execução.</summary>
    public required string Version { get; init; }
    public required string DownloadUrl { get; init; }
    public string? ReleaseNotes { get; init; }
    /// <summary>
    /// Flags an update the user should not skip.
    /// </summary>
    public bool Mandatory { get; init; }
    /// <summary>Página da versão no servidor (abrir no navegador). Ausente em releases antigas.</summary>
    public string? PageUrl { get; init; }
}
