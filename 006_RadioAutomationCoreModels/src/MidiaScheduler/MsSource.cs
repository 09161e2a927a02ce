/*
 * Library source folders, each of a kind, optionally tied to a template and scanned with
 * subfolders by default.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

/// <summary>Pasta de biblioteca de onde a música será sorteada.</summary>
public enum MsSourceKind
{
    Show,
    Music,
    Entry,
    Fallback,
    Commercial,
    Call,
    Art,
    Institutional,
    Bumper,
    Programete,
    Musicas = Music,
    Musica = Music,
    Comerciais = Commercial,
    Chamadas = Call,
    Promo = Call,
    Vinhetas = Art,
    Jingle = Art,
    Emergencia = Fallback,
    EmergencyPlaylist = Fallback,
    Campanha = Entry,
}

public class MsSource
{
    public int Id { get; set; }

    public MsSourceKind Kind { get; set; }

    public string FolderPath { get; set; } = string.Empty;

    public int? TemplateId { get; set; }

    public bool IncludeSubfolders { get; set; } = true;

    public int Position { get; set; }
}
