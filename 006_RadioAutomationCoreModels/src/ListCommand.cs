namespace RadioAutomation.Core.Models;

/// <summary>
/// Um comando da lista. Seconds: duração (pausa, satélite, rádio web); Path: pasta ou arquivo;
/// Name/Url: rótulo e endereço; ListId: lista sequencial ou categoria; Once: linha operada uma vez
/// (fica na lista); Mix: conta como música para a vinheta automática.
/// </summary>
public sealed record ListCommand(
    ListCommandKind Kind,
    int Seconds = 0,
    string? Path = null,
    string? Name = null,
    string? Url = null,
    int? ListId = null,
    bool Once = false,
    bool Mix = false);
