using RadioAutomation.Core.Interfaces;
using RadioAutomation.Core.Models;

namespace RadioAutomation.Reporting;

/// <summary>
/// Consulta do comprovante de veiculacao (o que tocou, quando, de que campanha/cliente/musica) -- base do
/// relatorio PDF/Excel.
/// </summary>
public class PlayLogQueryService
{
    private readonly IPlayLogRepository _repository;

    public PlayLogQueryService(IPlayLogRepository repository)
    {
        _repository = repository;
    }

    public Task<IReadOnlyList<PlayLogEntry>> QueryAsync(
        DateTime? from = null, DateTime? to = null,
        int? clientId = null, int? campaignId = null, string? itemType = null)
        => _repository.QueryAsync(from, to, clientId, campaignId, itemType);
}
