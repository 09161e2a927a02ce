namespace RadioAutomation.Core.Models;

/// <summary>Uma lista gravada do módulo Gerador de Lista.</summary>
public class SeqList
{
    public int Id { get; set; }

    /// <summary>Ordem dos cards de lista na tela "Listas".</summary>
    public int Position { get; set; }
    public string Name { get; set; } = string.Empty;
    public string FilePath { get; set; } = string.Empty;
    /// <summary>
    /// Number of items in the list file, stored with the record.
    /// </summary>
    public int Count { get; set; }
}
