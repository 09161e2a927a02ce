using RadioAutomation.Scheduler;

namespace RadioAutomation.UI.Views;

/// <summary>
/// Guarda o código de ligação (MRS1.) do painel de pedidos com o app da rádio, ao lado dos pedidos.
/// </summary>
public static class StudioLinkStore
{
    private static string FilePath =>
        Path.Combine(Infrastructure.AppPaths.DataDirectory, "pedidos-ligacao.txt");

    /// <summary>A ligação salva; null quando não há ou o código guardado não vale mais.</summary>
    public static StudioLink? Load()
    {
        try
        {
            return File.Exists(FilePath) ? StudioLinkService.ParseCode(File.ReadAllText(FilePath)) : null;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>Salva o código; null desfaz a ligação.</summary>
    public static void Save(string? code)
    {
        try
        {
            if (code is null)
            {
                File.Delete(FilePath);
                return;
            }
            Directory.CreateDirectory(Infrastructure.AppPaths.DataDirectory);
            File.WriteAllText(FilePath, code);
        }
        catch (IOException)
        {
        }
    }
}
