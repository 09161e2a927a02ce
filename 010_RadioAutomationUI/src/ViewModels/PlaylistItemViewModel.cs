using CommunityToolkit.Mvvm.ComponentModel;
using RadioAutomation.Core.Enums;
using RadioAutomation.Core.Models;

namespace RadioAutomation.UI.ViewModels;

/// <summary>
/// View model de um item da grade do dia. Guarda o modelo <see cref="PlaylistItem"/> e
/// projeta as propriedades de exibição (título, duração formatada, status, cor da etiqueta)
/// que a lista consome.
/// </summary>
public partial class PlaylistItemViewModel : ObservableObject
{
    [ObservableProperty] private bool isOnAir;
    [ObservableProperty] private int number;
    [ObservableProperty] private bool isNext;
    [ObservableProperty] private PlaylistItemStatus status;

    public PlaylistItem Model { get; }

    [ObservableProperty] private string startTimeText = string.Empty;

    public PlaylistItemViewModel(PlaylistItem model)
    {
        Model = model;
        // The generated field is set directly so that OnStatusChanged does not run during
        // construction and write back to Model.Status.
        status = model.Status;
    }

    public int Id => Model.Id;

    /// <summary>True quando o item é do tipo Comando.</summary>
    public bool IsCommand => Model.ItemType == PlaylistItemType.Command;

    /// <summary>Comando estruturado do item, ou null para item de áudio/streaming/evento.</summary>
    private ListCommand? Command => IsCommand ? ListCommandPayload.Parse(Model.CommandPayload) : null;

    /// <summary>
    /// Comando já expandido em uma faixa concreta: a lista mostra o arquivo, nunca o tag
    /// do comando.
    /// </summary>
    private bool IsResolvedVoice => Command is not null
        && Model.Track is not null
        && ListCommandPayload.ExpandsToTracks(Command.Kind)
        && Command.Kind is not (ListCommandKind.BrazilTime or ListCommandKind.AbsoluteTime
            or ListCommandKind.Weather or ListCommandKind.Temperature);

    /// <summary>
    /// Commands show their label unless they resolved to a concrete track. Items with no track fall
    /// back to a placeholder text.
    /// </summary>
    public string Title => Command is not null && !IsResolvedVoice
        ? ListCommandPayload.Label(Command)
        : Model.Track?.Title ?? DescribeNonTrack();

    /// <summary>Recalcula rótulos que dependem de configuração.</summary>
    public void RefreshLabels()
    {
        // These labels read the static settings, which raise no notifications. Call this on each
        // item after changing ShowFullPath, TagsEnabled or TagFormat.
        OnPropertyChanged(nameof(TitleArtistLabel));
        OnPropertyChanged(nameof(Title));
        OnPropertyChanged(nameof(DurationLabel));
    }

    public string Artist => IsCommand ? string.Empty : Model.Track?.Artist ?? string.Empty;

    /// <summary>
    /// Coluna "Título": dependendo da configuração (Visualizar > Tags e Caminho do arquivo),
    /// mostra o caminho completo do arquivo, a tag formatada ou o padrão
    /// título + artista.
    /// </summary>
    public string TitleArtistLabel
    {
        get
        {
            // Precedence: full path, then formatted tag, then title and artist. Commands never
            // show a path or a tag.
            if (ShowFullPath && !IsCommand && Model.Track is not null)
            {
                return Model.Track.FilePath;
            }
            if (TagsEnabled && !IsCommand && !IsResolvedVoice && Model.Track is not null)
            {
                var tagged = TagFormatter.Apply(TagFormat, Model.Track);
                // An empty tag result falls through to the default title/artist label.
                if (!string.IsNullOrEmpty(tagged))
                {
                    return tagged;
                }
            }
            // Example: Title "Song" and Artist "Band" give "Song  —  Band", with two spaces on
            // each side. An empty artist gives just "Song".
            return string.IsNullOrWhiteSpace(Artist) ? Title : $"{Title}  —  {Artist}";
        }
    }

    /// <summary>
    /// These settings are static and shared by every item in the list.
    /// </summary>
    public static string TagFormat { get; set; } = DefaultTagFormat;
    public const string DefaultTagFormat = "%ARTI - %TITL";
    /// <summary>True = a coluna "Título" mostra o caminho completo do arquivo (Visualizar > Caminho do arquivo).</summary>
    public static bool ShowFullPath { get; set; }
    /// <summary>True = a coluna "Título" usa a tag formatada (Visualizar > Tags).</summary>
    public static bool TagsEnabled { get; set; }

    public string CategoryName => Model.Track?.CategoryName ?? string.Empty;

    public string? CategoryColorHex => Model.Track?.CategoryColorHex;

    /// <summary>
    /// Unlisted types fall back to the enum name.
    /// </summary>
    public string TypeLabel => Model.ItemType switch
    {
        PlaylistItemType.Audio => "Áudio",
        PlaylistItemType.Block => "Bloco",
        PlaylistItemType.Event => "Evento",
        PlaylistItemType.Streaming => "Streaming",
        PlaylistItemType.Command => "Comando",
        _ => Model.ItemType.ToString()
    };

    public TimeSpan Duration => Model.Track?.Duration ?? TimeSpan.Zero;

    /// <summary>
    /// Cor da etiqueta de categoria. Itens de áudio usam a cor da categoria; para
    /// os demais tipos, usa uma paleta fixa por tipo.
    /// </summary>
    public string TagColorHex => Model.ItemType switch
    {
        PlaylistItemType.Audio => Model.Track?.CategoryColorHex ?? "#3A3F44",
        PlaylistItemType.Block => "#EF6C00",
        PlaylistItemType.Event => "#6A1B9A",
        PlaylistItemType.Streaming => "#00838F",
        _ => "#455A64"
    };

    /// <summary>
    /// Tipo do item para destaque na grade do dia (linha tonalizada + badge de letra):
    /// V Vinheta · T Trilha · C Comercial · H Hora certa/locução · M Música · E Comando/evento.
    /// </summary>
    private string TypeKey
    {
        get
        {
            // Commands are classified by kind before item type. Voice, list-file and link commands
            // get H, and every other command gets E.
            if (Command is not null)
            {
                return Command.Kind is ListCommandKind.LegacyVoice or ListCommandKind.Voice
                    or ListCommandKind.ListCommandFile or ListCommandKind.Link
                        ? "H"
                        : "E";
            }
            // Bloco, evento e streaming usam o mesmo tom dos comandos.
            if (Model.ItemType is PlaylistItemType.Block or PlaylistItemType.Event or PlaylistItemType.Streaming)
            {
                return "E";
            }
            // O badge segue a mesma classificação da grade (V T C M E), pela pasta do arquivo.
            switch (MediaFolders.FolderOf(Model.Track?.FilePath, null))
            {
                // A string switch matches exactly and is case-sensitive. A null or unlisted folder
                // falls through to the keyword inference below.
                case "Vinhetas":
                case "Vinhetas_Comercial":
                    return "V"; // Vinheta
                case "Trilhas":
                case "Trilha_Comercial":
                    return "T"; // Trilha/Bed
                case "Comerciais":
                    return "C"; // Comercial
            }
            // Arquivos fora do pacote padrão: inferência por categoria/arquivo.
            var key = $"{Model.Track?.CategoryName} {Model.Track?.FilePath}".ToLowerInvariant();
            if (key.Contains("vinheta") || key.Contains("vinhetas")) return "V";
            if (key.Contains("trilha")) return "T";
            if (key.Contains("comerc")) return "C";
            // Items without a track end up here, because the key is then a single space.
            return "M";
        }
    }

    public string TypeBadgeLetter => TypeKey;

    /// <summary>
    /// M falls to the default colour.
    /// </summary>
    public string TypeBadgeHex => TypeKey switch
    {
        "V" => "#66F28A",
        "T" => "#FFAE6B",
        "H" => "#FFF200",
        "C" => "#FF6B8A",
        "E" => "#B39DDB",
        _ => "#27E1F5"
    };

    public string TypeBadgeTip => TypeKey switch
    {
        "V" => "Vinheta",
        "T" => "Trilha",
        "H" => "Hora certa / locução",
        "C" => "Comercial",
        "E" => "Comando ou evento",
        _ => "Música"
    };

    /// <summary>
    /// Cor do texto contrastante com a linha tonalizada (vinheta verde-claro, trilha
    /// pêssego, comercial rosa, demais na cor padrão da grade).
    /// </summary>
    public string RowTextHex => IsOnAir ? "#000000" : TypeKey switch
    {
        "V" => "#7DF59A",
        "T" => "#FFB77A",
        "C" => "#FF8FA6",
        _ => "#E8F1FF"
    };

    // Rótulo resumido usado na coluna "Tag". Para itens de áudio devolve a categoria;
    // para os demais tipos devolve o tipo (BLOCO, EVENTO, STREAMING, COMANDO).
    public string TagLabel => Model.ItemType == PlaylistItemType.Audio && !string.IsNullOrEmpty(CategoryName)
        ? CategoryName.ToUpperInvariant()
        : TypeLabel.ToUpperInvariant();

    /// <summary>
    /// Example: 3725 s gives "01:02:05" and 185 s gives "03:05". hh is the hours component only, so
    /// 25 h shows as "01:00:00". Unresolved commands show nothing, and other items with no track
    /// show "--:--".
    /// </summary>
    public string DurationLabel => IsCommand && !IsResolvedVoice
        ? string.Empty
        : Model.Track is { } track
            ? track.Duration.ToString(track.Duration.TotalHours >= 1 ? @"hh\:mm\:ss" : @"mm\:ss")
            : "--:--";

    public string StatusLabel => Status switch
    {
        PlaylistItemStatus.Playing => "▶",
        PlaylistItemStatus.Played => "✓",
        PlaylistItemStatus.Skipped => "⤼",
        PlaylistItemStatus.Error => "⚠",
        _ => string.Empty
    };

    /// <summary>
    /// RowTextHex reads IsOnAir, so it is re-raised whenever IsOnAir changes.
    /// </summary>
    partial void OnIsOnAirChanged(bool value) => OnPropertyChanged(nameof(RowTextHex));

    partial void OnStatusChanged(PlaylistItemStatus value)
    {
        // Status is written back so the model follows the displayed status. StatusLabel is
        // computed from it, so it is re-raised.
        Model.Status = value;
        OnPropertyChanged(nameof(StatusLabel));
    }

    private string DescribeNonTrack() => Model.ItemType switch
    {
        PlaylistItemType.Streaming => "(streaming — disponível na Fase 4)",
        PlaylistItemType.Command => "(comando — disponível na Fase 2)",
        PlaylistItemType.Block => "(bloco — disponível na Fase 2)",
        PlaylistItemType.Event => "(evento — disponível na Fase 2)",
        _ => "(item sem faixa associada)"
    };
}
