namespace RadioAutomation.Core.Models;

/// <summary>
/// As pastas padrão de mídia da rádio, todas sob uma raiz: músicas, vinhetas, comerciais, hora certa...
/// </summary>
public static class MediaFolders
{
    private static string? _root;

    /// <summary>Raiz escolhida (SetRoot) ou, sem escolha, Documentos\RadioAutomation\Midia.</summary>
    public static string DefaultRoot => _root ?? Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RadioAutomation", "Midia");

    /// <summary>Pastas padrão: (chave = nome da pasta, rótulo, descrição).</summary>
    public static IReadOnlyList<(string, string, string)> All { get; } =
    [
        ("Musicas", "Músicas", "Acervo musical, uma subpasta por gênero"),
        ("Vinhetas", "Vinhetas", "Vinhetas genéricas"),
        ("Vinhetas_Radio", "Vinhetas da rádio", "Vinhetas com o nome da rádio, tocadas entre as músicas"),
        ("Vinhetas_Comercial", "Vinhetas comerciais", "Abertura e encerramento do intervalo comercial"),
        ("Comerciais", "Comerciais", "Spots dos anunciantes"),
        ("Trilhas", "Trilhas", "Trilhas e fundos musicais"),
        ("Trilha_Comercial", "Trilha comercial", "Fundo musical dos comerciais"),
        ("Chamadas", "Chamadas", "Chamadas da programação"),
        ("Hora_Certa", "Hora certa", "Locuções da hora (08.mp3 ou HRS08.mp3 + MIN30.mp3)"),
        ("Programas_Gravados", "Programas gravados", "Programas e programetes gravados"),
        ("Playlists", "Listas", "Listas de reprodução salvas"),
    ];

    public static string PathOf(string key, string? root = null) => Path.Combine(root ?? DefaultRoot, key);

    /// <summary>Cria a raiz e as pastas padrão que faltam; false quando o local não pode ser criado.</summary>
    public static bool EnsureCreated(string? root = null)
    {
        try
        {
            foreach (var (key, _, _) in All)
            {
                Directory.CreateDirectory(PathOf(key, root));
            }
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Pasta padrão onde o arquivo está (também numa subpasta dela, como Musicas\Rock), ou null quando
    /// o arquivo está fora das pastas padrão.
    /// </summary>
    public static string? FolderOf(string? filePath, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }
        var relative = Path.GetRelativePath(Path.GetFullPath(root ?? DefaultRoot), Path.GetFullPath(filePath));
        var first = relative.Split('\\', '/')[0];
        if (first == relative || first == ".." || Path.IsPathRooted(relative))
        {
            return null;
        }
        foreach (var (key, _, _) in All)
        {
            if (string.Equals(key, first, StringComparison.OrdinalIgnoreCase))
            {
                return key;
            }
        }
        return null;
    }

    /// <summary>Troca a raiz das pastas; null ou vazio volta à raiz padrão.</summary>
    public static void SetRoot(string? root) => _root = string.IsNullOrWhiteSpace(root) ? null : root.Trim();
}
