namespace RadioAutomation.UI.ViewModels;

using System.IO;

using CommunityToolkit.Mvvm.ComponentModel;
using RadioAutomation.Core.Models;

/// <summary>Uma F-key: o arquivo de áudio atrelado e a faixa que guarda no catálogo.</summary>
public sealed partial class FKeyVm : ObservableObject
{
    /// <summary>Prefixo das chaves de configuração.</summary>
    public const string SettingPrefix = "fkey.";

    public FKeyVm(string key) => Key = key;

    /// <summary>
    /// "Arquivo de áudio" da F-key: o caminho do arquivo, não o nome do catálogo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAssigned), nameof(ToolTipText))]
    private string? filePath;

    /// <summary>
    /// IsHoraCerta and CanAssign are derived from this text. Only "F" followed by a number from 2
    /// to 10 is assignable.
    /// </summary>
    public string Key { get; }

    /// <summary>
    /// F1 fala a hora certa e não usa arquivo.
    /// </summary>
    public bool IsHoraCerta => Key == "F1";

    /// <summary>
    /// Um atalho de áudio pode receber um arquivo ou tocar um cartucho. A hora certa continua
    /// em F1 e não aceita substituição manual.
    /// </summary>
    public bool CanAssign => Key.Length >= 2 && int.TryParse(Key[1..], out var n) && n >= 2 && n <= 10;

    /// <summary>
    /// A path that is empty or only whitespace counts as unassigned.
    /// </summary>
    public bool IsAssigned => !string.IsNullOrWhiteSpace(FilePath);

    /// <summary>
    /// The faixa no Catálogo resolvida a partir do arquivo (ou null se fora do catálogo).
    /// </summary>
    public Track? Track { get; set; }

    /// <summary>
    /// Checks run in order: F1 first, then keys outside F2 to F10 (such as F11 or F12) get the
    /// cartridge text, then assigned versus empty. The FilePath! is reached only after IsAssigned
    /// has confirmed a non-blank path.
    /// </summary>
    public string ToolTipText => IsHoraCerta ? "F1: fala a hora certa (a música abaixa, a hora fala e a música volta)" : !CanAssign ? $"{Key}: toca o cartucho que tiver essa tecla" : IsAssigned ? $"{Key}: {Path.GetFileNameWithoutExtension(FilePath!)}\nApertar toca, apertar de novo para. Botão direito: trocar ou limpar." : $"{Key}: sem arquivo. Clique com o botão direito para escolher um áudio.";
}
