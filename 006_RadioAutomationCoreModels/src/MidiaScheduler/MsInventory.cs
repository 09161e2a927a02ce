/*
 * Library inventory records and scan totals: one item per file with tags and duration, plus counts
 * from a scan.
 */
namespace RadioAutomation.Core.Models.MidiaScheduler;

public class MsInventoryItem
{
    public int Id { get; set; }
    public string FilePath { get; set; } = string.Empty;

    /// <summary>
    /// Falls back to the file name without extension when Title is blank.
    /// </summary>
    public string? DisplayTitle => string.IsNullOrWhiteSpace(Title) ? Path.GetFileNameWithoutExtension(FilePath) : Title;
    public MsSourceKind Kind { get; set; }

    public string? Title { get; set; }

    public string? Artist { get; set; }

    public string? ArtistKey
    {
        get
        {
            // A chave normalizada fica guardada e só é recalculada quando o artista muda.
            if (!ReferenceEquals(_artistKeySource, Artist))
            {
                _artistKeySource = Artist;
                // Trimmed and lowercased so " Foo " and "foo" share a key; a blank artist gives
                // null. The check above is by reference, so assigning an equal but different
                // string also recomputes.
                _artistKey = string.IsNullOrWhiteSpace(Artist) ? null : Artist.Trim().ToLowerInvariant();
            }

            return _artistKey;
        }
    }

    public int DurationMs { get; set; }

    public long SizeBytes { get; set; }

    public DateTime? ModifiedAt { get; set; }

    public bool IsValid { get; set; } = true;

    public string? Warning { get; set; }

    private string? _artistKeySource;
    private string? _artistKey;
}

public class MsScanResult
{
    public int Added { get; set; }

    public int Updated { get; set; }

    public int Unchanged { get; set; }

    public int Missing { get; set; }

    public int Invalid { get; set; }

    public Dictionary<MsSourceKind, int> ValidByKind { get; } = [];

    public List<string> Warnings { get; } = [];

    public TimeSpan Elapsed { get; set; }
}
